/*
 * Exception for a request that needs authorization but has no token; its message names the path.
 */
namespace IxraRia.DataAccess.Exceptions;

public class EmptyTokenWhenAuthRequiredException : Exception {
    public EmptyTokenWhenAuthRequiredException(string path) : base(SetMessage(path)) { }

    private static string SetMessage(string path) {
        return $"Auth required: {path}";
    }
}

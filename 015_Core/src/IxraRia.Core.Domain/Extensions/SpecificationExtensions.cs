/*
 * Lets a specification be checked in an if-condition while still handing back the full result.
 */
using IxraRia.Core.Domain.Specifications.Base;

namespace IxraRia.Core.Domain.Extensions;

public static class SpecificationExtensions
{
    public static bool Check<T>(this ISpecification<T> spec, T entity, out SpecificationResult specResult)
    {
        specResult = spec.Check(entity);

        return specResult.Success;
    }
}

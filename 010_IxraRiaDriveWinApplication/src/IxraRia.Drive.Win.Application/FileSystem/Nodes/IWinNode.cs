using System.Security.AccessControl;

namespace IxraRia.Drive.Win.Application.FileSystem.Nodes;

/// <summary>
/// A node that carries a Windows security descriptor.
/// </summary>
public interface IWinNode
{
	FileSystemSecurity Security { get; set; }
}

using System.IO;

namespace IxraRia.Drive.Win.Application.FileSystem.Nodes;

/// <summary>
/// A node that carries Windows file attributes.
/// </summary>
public interface IHasFileAttributes
{
	FileAttributes Attributes { get; set; }
}

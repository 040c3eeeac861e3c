namespace IxraRia.Core.Domain.Specifications.Base;

/// <summary>
/// For Specification Pattern see: https://en.wikipedia.org/wiki/Specification_pattern
/// </summary>
public interface ISpecification<in T>
{
	/// <summary>
	/// T is contravariant, so a base-type specification can check derived entities.
	/// </summary>
	SpecificationResult Check(T entity);
}

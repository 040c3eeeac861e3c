/*
 * Rejects documents larger than a fixed byte limit, reporting both the actual size and the limit
 * in human-readable form.
 */
using IxraRia.Common.Extensions;
using IxraRia.Core.Domain.Entities.Base;
using IxraRia.Core.Domain.Specifications.Base;

namespace IxraRia.Core.Domain.Specifications
{
    public class DocumentAllowedSizeSpecification : ISpecification<IDocument>
    {
        /// <summary>
        /// 300 × 1024 × 1024 = 314,572,800 bytes.
        /// </summary>
        private const long MaxAllowedSizeInBytes = 314572800L; // 300 MB

        public virtual SpecificationResult Check(IDocument entity)
        {
            // The comparison is strict, so a document of exactly 314,572,800 bytes passes and one
            // of 314,572,801 bytes fails.
            return entity.Size > MaxAllowedSizeInBytes
                ? SpecificationResult.Fail(string.Format(
                    Localization.DocumentAllowedSizeSpecification_Fail,
                    entity.Size.FormatFileSize(),
                    MaxAllowedSizeInBytes.FormatFileSize()
                ))
                : SpecificationResult.Ok();
        }
    }
}

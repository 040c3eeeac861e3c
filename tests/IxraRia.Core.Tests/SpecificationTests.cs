using IxraRia.Core.Domain.Entities;
using IxraRia.Core.Domain.Services.Uploads;
using IxraRia.Core.Domain.Specifications;
using IxraRia.Core.Domain.ValueObjects;
using Directory = IxraRia.Core.Domain.Entities.Directory;

namespace IxraRia.Core.Tests;

public class SpecificationTests
{
    private static Document NewDocument(string name, long size) =>
        new() { Id = 1, ParentId = 2, AccountId = 3, Name = name, Size = size };

    [Fact]
    public void Upload_validation_refuses_empty_blocked_and_oversized_files()
    {
        var validator = new FileUploadValidator();

        Assert.Equal(FileUploadValidator.ValidationErrorType.EmptyFile, validator.Validate("a.pdf", 0).ErrorType);
        Assert.Equal(FileUploadValidator.ValidationErrorType.UnsupportedFormat, validator.Validate("setup.EXE", 10).ErrorType);
        Assert.Equal(FileUploadValidator.ValidationErrorType.FileTooLarge, validator.Validate("scan.pdf", 200L * 1024 * 1024 + 1).ErrorType);
        Assert.True(validator.Validate("scan.pdf", 200L * 1024 * 1024).IsValid);
    }

    [Fact]
    public void A_document_over_the_size_limit_fails_with_both_sizes_in_the_message()
    {
        var result = new DocumentAllowedSizeSpecification().Check(NewDocument("big.pdf", 400L * 1024 * 1024));

        Assert.True(result.Failed);
        Assert.Equal("Document with size '400 MB' is not allowed, maximum allowed size is '300 MB'", result.Message);
    }

    [Fact]
    public void A_forbidden_extension_fails_and_an_allowed_one_passes()
    {
        var specification = new DocumentAllowedExtensionSpecification();

        Assert.Equal("Document with extension '.zip' is not allowed to update", specification.Check(NewDocument("archive.zip", 10)).Message);
        Assert.True(specification.Check(NewDocument("report.pdf", 10)).Success);
    }

    [Fact]
    public void A_client_root_directory_cannot_be_renamed()
    {
        var root = new Directory { Id = 1, ParentId = null, AccountId = 3, Name = "Acme", Kind = DirectoryKind.AccountRoot };

        var result = new CanRenameSpecification().Check(root);

        Assert.True(result.Failed);
        Assert.Equal("Directory 'directory' with name 'Acme' is not allowed to be renamed, because it's client root directory", result.Message);
    }
}

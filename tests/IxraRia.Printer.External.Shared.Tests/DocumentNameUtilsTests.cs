namespace IxraRia.Printer.External.Shared.Tests;

public class DocumentNameUtilsTests
{
    [Theory]
    [InlineData("Invoice 2024.PDF", "Invoice 2024.pdf")]
    [InlineData("Microsoft Word - Tax letter.docx", "Microsoft Word - Tax letter.docx.pdf")]
    [InlineData("A very long document name 12.pd", "A very long document name 12.pdf")]
    [InlineData("Q1: report <draft>?", "Q1_ report _draft__.pdf")]
    [InlineData("", "Default.pdf")]
    public void A_printed_document_name_becomes_a_valid_pdf_file_name(string printed, string expected)
    {
        Assert.Equal(expected, DocumentNameUtils.GetPdfFileName(printed));
    }
}

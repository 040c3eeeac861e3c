namespace IxraRia.Common.Tests;

public class NaturalSortTests
{
    [Fact]
    public void Numbers_in_names_sort_by_value_and_letters_ignore_case()
    {
        var names = new List<string> { "file10.pdf", "File2.pdf", "file1.pdf", "b", "A" };

        names.Sort(new NaturalSort.StringComparer());

        Assert.Equal(["A", "b", "file1.pdf", "File2.pdf", "file10.pdf"], names);
    }
}

using Xunit;

namespace Tests;

public class ComRetrieverTests
{
    /// <summary>No COM here: each retriever reaches its program, finds none running, and answers no document.</summary>
    [Theory]
    [InlineData("document acad 31 - Drawing1.dwg - AutoCAD")]
    [InlineData("document WINPROJ 32 - Plan.mpp - Project")]
    [InlineData("document explorer 33 - Documents")]
    public void Without_a_running_program_there_is_no_document(string command)
    {
        using var host = new TestHost();

        Assert.Equal("none", host.Run(command));
    }
}

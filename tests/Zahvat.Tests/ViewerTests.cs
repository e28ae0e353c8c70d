using Zahvat.Viewer;

namespace Zahvat.Tests;

public class ViewerTests
{
    [Fact]
    public void FolderOrderKeepsViewableFilesInNaturalOrder()
    {
        var files = new[] { "/f/img10.png", "/f/notes.txt", "/f/img2.PNG", "/f/IMG1.jpg", "/f/doc.pdf" };
        Assert.Equal(new[] { "/f/doc.pdf", "/f/IMG1.jpg", "/f/img2.PNG", "/f/img10.png" },
                     ViewRules.FolderOrder(files));
    }
}

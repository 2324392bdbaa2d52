using System.IO;
using OcrCardAll.User;
using Xunit;

namespace OcrCardAll.MagickTests
{
    /// <summary>A picture that has gone (deleted or moved after it was listed).</summary>
    public class ErrorPathTests
    {
        public ErrorPathTests() { TestEnv.Ensure(); }

        [Fact]
        public void MissingPictureGivesEmptyAnswersAndWritesNothing()
        {
            // these members look for the file first and answer without logging
            string dir = TestEnv.NewDir();
            string gone = Path.Combine(dir, "gone.jpg");

            Assert.Null(MainClass.FileIfo(gone));                       // TestJpg's lookup then fails into its catch
            Assert.Equal(gone, MainClass.ConvertImageToJpg(gone));

            Assert.Empty(Directory.GetFiles(dir));
        }
    }
}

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
            // only these members answer a missing file without logging: the others' catch blocks call
            // MainClass.WriteLog → Http2Web.ErrLogPost, whose body names WPF's MessageBox (not loadable under Mono)
            string dir = TestEnv.NewDir();
            string gone = Path.Combine(dir, "gone.jpg");

            Assert.Null(MainClass.FileIfo(gone));                       // TestJpg's lookup then fails into its catch
            Assert.Equal(gone, MainClass.ConvertImageToJpg(gone));
            Pic.CompressionImage(gone, 80);
            Pic.CompressionImage("gone", 80);                           // the name form, under JmOcrFile

            Assert.Empty(Directory.GetFiles(dir));
            Assert.False(File.Exists(Path.Combine(Data.JmOcrFile(), "gone.jpg")));
        }
    }
}

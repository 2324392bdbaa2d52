/*
 * Holds one image file's name, optional path, last-modified text and a flag that tells whether the
 * image has been recognized.
 */
namespace OcrCardAll.User
{
    public class ImageOcrStatus
    {
        // 文件名
        public string FileName { get; set; }

        // 文件路径（可选）
        public string Pathname { get; set; }

        // 最后修改时间
        public string LastModified { get; set; }

        // 是否已识别
        public bool IsRecognized { get; set; }
    }

}

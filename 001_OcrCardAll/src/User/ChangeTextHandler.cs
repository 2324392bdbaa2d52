namespace OcrCardAll.User
{
    /// <summary>登录窗口通知主窗口登录状态已改变</summary>
    public delegate void ChangeTextHandler();
}

// Stand-in for WPF's PresentationFramework (System.Windows.MessageBox), which Mono lacks: the
// message box prints to the console and answers OK.
namespace System.Windows
{
    public enum MessageBoxButton { OK = 0, OKCancel = 1, YesNoCancel = 3, YesNo = 4 }

    public enum MessageBoxImage { None = 0, Error = 16, Question = 32, Exclamation = 48, Information = 64 }

    public enum MessageBoxResult { None = 0, OK = 1, Cancel = 2, Yes = 6, No = 7 }

    public sealed class MessageBox
    {
        private MessageBox() { }

        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            Console.WriteLine($"[{caption}] {messageBoxText}");
            return MessageBoxResult.OK;
        }
    }
}

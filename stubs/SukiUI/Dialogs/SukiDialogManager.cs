// Stand-in for SukiUI.Dialogs.SukiDialogManager (the parts only construct it).
namespace SukiUI.Dialogs;

public class SukiDialogManager : ISukiDialogManager
{
}

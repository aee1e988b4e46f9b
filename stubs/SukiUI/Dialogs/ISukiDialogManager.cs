// Stand-in for SukiUI.Dialogs.ISukiDialogManager (the parts only construct it).
namespace SukiUI.Dialogs;

public interface ISukiDialogManager
{
}

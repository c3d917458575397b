/*
 * Action-mode callback for text selection that keeps the default menu but shows Paste and Cut only
 * when ShouldShowPasteAndCut is set. The flag is applied each time the menu is prepared.
 */
using Android.Views;
using NativeActionMode = Android.Views.ActionMode;

namespace CSharpShellCore.IDE.Views;

class CustomActionModeCallback : Java.Lang.Object, ActionMode.ICallback
{
    public bool ShouldShowPasteAndCut { get; set; }

    /// <summary>
    /// Returning false leaves item clicks to the default handling.
    /// </summary>
    public bool OnActionItemClicked(NativeActionMode? mode, IMenuItem? item) => false;
    public bool OnCreateActionMode(NativeActionMode? mode, IMenu? menu) => true;
    public void OnDestroyActionMode(NativeActionMode? mode) { }

    public bool OnPrepareActionMode(NativeActionMode? mode, IMenu? menu)
    {
        try
        {
            // A missing menu item throws here; the catch ignores it.
            menu.FindItem(Android.Resource.Id.Paste).SetVisible(ShouldShowPasteAndCut);
            menu.FindItem(Android.Resource.Id.Cut).SetVisible(ShouldShowPasteAndCut);
        }
        catch { }

        return true;
    }
}

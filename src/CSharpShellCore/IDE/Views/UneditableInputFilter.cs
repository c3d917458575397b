/*
 * Android input filter that drops any inserted text and turns deletions into no-ops.
 */
using Android.Text;
using Java.Lang;
using ICharSequence = Java.Lang.ICharSequence;
using String = Java.Lang.String;

namespace CSharpShellCore.IDE.Views;

class UneditableInputFilter : Java.Lang.Object, IInputFilter
{
    public ICharSequence FilterFormatted(ICharSequence src, int start, int end, ISpanned dst, int dstart, int dend)
    {
        if (src.Length() >= 1)
            return new String();


        // An empty source means a deletion, so returning the removed span keeps it.
        return new String(dst.SubSequence(dstart, dend));
    }
}

/*
 * Keeps one lazily created fragment that hosts a single view inside a LinearLayout.
 * SetContainerView can be called before or after the fragment's view exists: it stores the view
 * and its layout params, and OnCreateView re-adds them once the layout is inflated. When no params
 * are given, the hosted view fills the container in both directions.
 */
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;
using System.ComponentModel;
using View = Android.Views.View;
using LayoutParams = Android.Views.ViewGroup.LayoutParams;

namespace CSharpShellMauiAppPlugin;

public class ContainerFragment : Fragment
{
    private static ContainerFragment _instance = null;

    public static ContainerFragment Instance
    {
        get
        {
            if (_instance != null) return _instance;

            _instance = new ContainerFragment();
            return _instance;
        }
    }

    ContainerFragment()
    {

    }

    public LinearLayout Container { get; private set; }
    public View ContainerView { get; private set; }

    LayoutParams? containerViewLayoutParams;
    public void SetContainerView(View view, LayoutParams? layoutParams = null)
    {
        ContainerView = view;
        // Before OnCreateView runs, Container is null, so only ContainerView and the params are
        // recorded.
        Container?.RemoveAllViews();
        Container?.AddView(view, layoutParams == null ? new LinearLayout.LayoutParams(LayoutParams.MatchParent, LayoutParams.MatchParent) : layoutParams);

        containerViewLayoutParams = layoutParams;
    }

    public override View? OnCreateView(LayoutInflater inflater, ViewGroup? container, Bundle? savedInstanceState)
    {
        var view = inflater.Inflate(Resource.Layout.layout_container, container, false);
        Container = view.FindViewById<LinearLayout>(Resource.Id.fragContainer);

        if (ContainerView != null)
        {
            // Clearing first keeps exactly one child when the view is recreated.
            Container.RemoveAllViews();
            Container.AddView(ContainerView, containerViewLayoutParams == null ? new LinearLayout.LayoutParams(LayoutParams.MatchParent, LayoutParams.MatchParent) : containerViewLayoutParams);
        }


        // The LinearLayout found by id is returned as the fragment's view.
        return Container;
    }
}

/*
 * Static settable slots for a calling assembly, a MauiApp and the current MAUI Application.
 */
using System.Reflection;

namespace MauiLib;

public static class Ui
{
    public static Assembly? CallingAssembly { get; set; }

    public static MauiApp? MauiApplication { get; set; }

    public static Microsoft.Maui.Controls.Application? CurrentApplication { get; set; }
}

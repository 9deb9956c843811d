/*
 * Shows a window with a custom title bar, centred at 800 by 500 and limited to that size as its
 * minimum.
 */
using WinUIEx;

namespace GlobalProtectAutonomousDEMSelfServe;

public sealed partial class NoSelfServeCapabilityWindow
{
    #region Constructors

    public NoSelfServeCapabilityWindow()
    {
        InitializeComponent();

        ExtendsContentIntoTitleBar = true;
        SetTitleBar(titleBar);

        this.CenterOnScreen(800, 500);
        MinWindowWidth = 800;
        MinWindowHeight = 500;
        RegisterWindowMinMax();
    }

    #endregion Constructors
}

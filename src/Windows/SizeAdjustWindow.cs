/*
 * Lets the user pick window bounds inside a target area, working on the object from
 * settings.Clone() exposed as Result. When custom bounds are unchecked, saving stores the whole
 * area at offset 0,0. Otherwise the typed X, Y, width and height are parsed, checked against the
 * minimum size and clamped so the window fits in the area. Center_Click and FullScreen_Click only
 * rewrite the text boxes; Result changes only in Save_Click.
 */
using EasyPlanDesktop.Models;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;

namespace EasyPlanDesktop.Windows;

public partial class SizeAdjustWindow : Window
{
    private const int MinimumWidth = 200;
    private const int MinimumHeight = 150;
    /// <summary>
    /// Width and Height set the upper limits; stored X and Y are offsets clamped from 0, not from
    /// this area's Left and Top.
    /// </summary>
    private readonly Rectangle _targetArea;

    public AppSettings Result { get; private set; }

    public SizeAdjustWindow(AppSettings settings, Rectangle targetArea)
    {
        InitializeComponent();
        Result = settings.Clone();
        _targetArea = targetArea;
        TargetInfoText.Text = $"현재 표시 영역: {_targetArea.Width} x {_targetArea.Height}  (기준 위치 {_targetArea.Left}, {_targetArea.Top})";
        UseCustomBoundsCheckBox.IsChecked = Result.UseCustomBounds;
        XTextBox.Text = Result.WindowX.ToString();
        YTextBox.Text = Result.WindowY.ToString();
        WidthTextBox.Text = Result.WindowWidth.ToString();
        HeightTextBox.Text = Result.WindowHeight.ToString();
        UpdateCustomPanelState();
    }

    private void UseCustomBounds_Changed(object sender, RoutedEventArgs e)
    {
        UpdateCustomPanelState();
    }

    private void UpdateCustomPanelState()
    {
        // Lets an early Changed event, raised before CustomBoundsPanel is assigned, return without
        // effect.
        if (CustomBoundsPanel == null)
        {
            return;
        }

        CustomBoundsPanel.IsEnabled = UseCustomBoundsCheckBox.IsChecked == true;
    }

    private void FullScreen_Click(object sender, RoutedEventArgs e)
    {
        UseCustomBoundsCheckBox.IsChecked = false;
        XTextBox.Text = "0";
        YTextBox.Text = "0";
        WidthTextBox.Text = Math.Max(1, _targetArea.Width).ToString();
        HeightTextBox.Text = Math.Max(1, _targetArea.Height).ToString();
    }

    private void Center_Click(object sender, RoutedEventArgs e)
    {
        if (!TryReadSize(out var width, out var height))
        {
            return;
        }

        // The upper bound never drops below the minimum, so Clamp stays valid on small areas; e.g.
        // width 3000 on a 1920-wide area becomes 1920, giving X = 0.
        width = Math.Clamp(width, MinimumWidth, Math.Max(MinimumWidth, _targetArea.Width));
        height = Math.Clamp(height, MinimumHeight, Math.Max(MinimumHeight, _targetArea.Height));
        UseCustomBoundsCheckBox.IsChecked = true;
        XTextBox.Text = Math.Max(0, (_targetArea.Width - width) / 2).ToString();
        YTextBox.Text = Math.Max(0, (_targetArea.Height - height) / 2).ToString();
        WidthTextBox.Text = width.ToString();
        HeightTextBox.Text = height.ToString();
    }

    private bool TryReadSize(out int width, out int height)
    {
        var widthOk = int.TryParse(WidthTextBox.Text.Trim(), out width);
        var heightOk = int.TryParse(HeightTextBox.Text.Trim(), out height);
        if (!widthOk || !heightOk)
        {
            MessageBox.Show(this, "너비와 높이는 숫자로 입력하세요.", "EasyPlan", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        if (width < MinimumWidth || height < MinimumHeight)
        {
            MessageBox.Show(this, $"최소 크기는 {MinimumWidth} x {MinimumHeight} 입니다.", "EasyPlan", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        return true;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (UseCustomBoundsCheckBox.IsChecked != true)
        {
            Result.UseCustomBounds = false;
            Result.WindowX = 0;
            Result.WindowY = 0;
            Result.WindowWidth = Math.Max(1, _targetArea.Width);
            Result.WindowHeight = Math.Max(1, _targetArea.Height);
            DialogResult = true;
            return;
        }

        if (!int.TryParse(XTextBox.Text.Trim(), out var x) ||
            !int.TryParse(YTextBox.Text.Trim(), out var y) ||
            !TryReadSize(out var width, out var height))
        {
            // X and Y are parsed again to find which check failed, because TryReadSize already
            // warned about its own failures and is skipped when X or Y fails first.
            if (!int.TryParse(XTextBox.Text.Trim(), out _) || !int.TryParse(YTextBox.Text.Trim(), out _))
            {
                MessageBox.Show(this, "X/Y 위치는 숫자로 입력하세요.", "EasyPlan", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            return;
        }

        var maxWidth = Math.Max(1, _targetArea.Width);
        var maxHeight = Math.Max(1, _targetArea.Height);
        // The lower bound drops to the area size when the area is below the minimum, keeping
        // Clamp's min at or below its max; e.g. a 150-wide area forces width 150.
        width = Math.Clamp(width, Math.Min(MinimumWidth, maxWidth), maxWidth);
        height = Math.Clamp(height, Math.Min(MinimumHeight, maxHeight), maxHeight);
        // Keeps the window inside the area: width 800 in a 1920 area limits X to 0..1120.
        x = Math.Clamp(x, 0, Math.Max(0, maxWidth - width));
        y = Math.Clamp(y, 0, Math.Max(0, maxHeight - height));

        Result.UseCustomBounds = true;
        Result.WindowX = x;
        Result.WindowY = y;
        Result.WindowWidth = width;
        Result.WindowHeight = height;
        DialogResult = true;
    }
}

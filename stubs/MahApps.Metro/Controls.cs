// Stand-in for MahApps.Metro (not served): the window and controls the add-in names, called members only.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shell;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

namespace MahApps.Metro.Controls
{
    /// <summary>A window drawing its own title bar (title, right window commands, min/max/close buttons) in place of the system one.</summary>
    [TemplatePart(Name = "PART_TitleText", Type = typeof(TextBlock))]
    [TemplatePart(Name = "PART_Min", Type = typeof(Button))]
    [TemplatePart(Name = "PART_Max", Type = typeof(Button))]
    [TemplatePart(Name = "PART_Close", Type = typeof(Button))]
    public class MetroWindow : Window
    {
        private const double TitleBarHeight = 30;

        public static readonly DependencyProperty ShowMinButtonProperty = DependencyProperty.Register(
            nameof(ShowMinButton), typeof(bool), typeof(MetroWindow), new PropertyMetadata(true, OnChromeChanged));

        public static readonly DependencyProperty ShowMaxRestoreButtonProperty = DependencyProperty.Register(
            nameof(ShowMaxRestoreButton), typeof(bool), typeof(MetroWindow), new PropertyMetadata(true, OnChromeChanged));

        public static readonly DependencyProperty ShowCloseButtonProperty = DependencyProperty.Register(
            nameof(ShowCloseButton), typeof(bool), typeof(MetroWindow), new PropertyMetadata(true, OnChromeChanged));

        public static readonly DependencyProperty TitleCharacterCasingProperty = DependencyProperty.Register(
            nameof(TitleCharacterCasing), typeof(CharacterCasing), typeof(MetroWindow), new PropertyMetadata(CharacterCasing.Upper, OnChromeChanged));

        public static readonly DependencyProperty RightWindowCommandsProperty = DependencyProperty.Register(
            nameof(RightWindowCommands), typeof(WindowCommands), typeof(MetroWindow), new PropertyMetadata(null));

        private TextBlock _titleText;
        private Button _minButton;
        private Button _maxButton;
        private Button _closeButton;

        static MetroWindow()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(MetroWindow), new FrameworkPropertyMetadata(typeof(MetroWindow)));
        }

        public MetroWindow()
        {
            WindowChrome.SetWindowChrome(this, new WindowChrome
            {
                CaptionHeight = TitleBarHeight,
                ResizeBorderThickness = new Thickness(6),
                GlassFrameThickness = new Thickness(0),
                CornerRadius = new CornerRadius(0),
                UseAeroCaptionButtons = false
            });
        }

        public bool ShowMinButton
        {
            get => (bool)GetValue(ShowMinButtonProperty);
            set => SetValue(ShowMinButtonProperty, value);
        }

        public bool ShowMaxRestoreButton
        {
            get => (bool)GetValue(ShowMaxRestoreButtonProperty);
            set => SetValue(ShowMaxRestoreButtonProperty, value);
        }

        public bool ShowCloseButton
        {
            get => (bool)GetValue(ShowCloseButtonProperty);
            set => SetValue(ShowCloseButtonProperty, value);
        }

        public CharacterCasing TitleCharacterCasing
        {
            get => (CharacterCasing)GetValue(TitleCharacterCasingProperty);
            set => SetValue(TitleCharacterCasingProperty, value);
        }

        public WindowCommands RightWindowCommands
        {
            get => (WindowCommands)GetValue(RightWindowCommandsProperty);
            set => SetValue(RightWindowCommandsProperty, value);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if (_minButton != null) _minButton.Click -= MinButton_Click;
            if (_maxButton != null) _maxButton.Click -= MaxButton_Click;
            if (_closeButton != null) _closeButton.Click -= CloseButton_Click;

            _titleText = GetTemplateChild("PART_TitleText") as TextBlock;
            _minButton = GetTemplateChild("PART_Min") as Button;
            _maxButton = GetTemplateChild("PART_Max") as Button;
            _closeButton = GetTemplateChild("PART_Close") as Button;

            if (_minButton != null) _minButton.Click += MinButton_Click;
            if (_maxButton != null) _maxButton.Click += MaxButton_Click;
            if (_closeButton != null) _closeButton.Click += CloseButton_Click;
            UpdateChrome();
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == TitleProperty || e.Property == ResizeModeProperty || e.Property == WindowStateProperty)
                UpdateChrome();
        }

        private static void OnChromeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((MetroWindow)d).UpdateChrome();
        }

        private void UpdateChrome()
        {
            if (_titleText != null)
            {
                string title = Title ?? string.Empty;
                switch (TitleCharacterCasing)
                {
                    case CharacterCasing.Upper:
                        title = title.ToUpper(CultureInfo.CurrentUICulture);
                        break;
                    case CharacterCasing.Lower:
                        title = title.ToLower(CultureInfo.CurrentUICulture);
                        break;
                }
                _titleText.Text = title;
            }

            // As in MahApps: a window that cannot be resized shows neither the minimize nor the maximize button.
            bool canMinimize = ResizeMode != ResizeMode.NoResize;
            bool canMaximize = ResizeMode == ResizeMode.CanResize || ResizeMode == ResizeMode.CanResizeWithGrip;
            if (_minButton != null)
                _minButton.Visibility = ShowMinButton && canMinimize ? Visibility.Visible : Visibility.Collapsed;
            if (_maxButton != null)
            {
                _maxButton.Visibility = ShowMaxRestoreButton && canMaximize ? Visibility.Visible : Visibility.Collapsed;
                _maxButton.Content = WindowState == WindowState.Maximized ? "\u2750" : "\u2610";
            }
            if (_closeButton != null)
                _closeButton.Visibility = ShowCloseButton ? Visibility.Visible : Visibility.Collapsed;
        }

        private void MinButton_Click(object sender, RoutedEventArgs e)
        {
            SystemCommands.MinimizeWindow(this);
        }

        private void MaxButton_Click(object sender, RoutedEventArgs e)
        {
            if (WindowState == WindowState.Maximized)
                SystemCommands.RestoreWindow(this);
            else
                SystemCommands.MaximizeWindow(this);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            SystemCommands.CloseWindow(this);
        }
    }

    /// <summary>Items shown in a MetroWindow's title bar, laid out in a row.</summary>
    public class WindowCommands : ItemsControl
    {
        /// <summary>
        /// Here it only lays its items out in a horizontal row centred vertically, unlike MahApps,
        /// whose WindowCommands also wraps each item in a WindowCommandsItem and restyles its
        /// buttons for the title bar.
        /// </summary>
        static WindowCommands()
        {
            var panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            ItemsPanelProperty.OverrideMetadata(typeof(WindowCommands), new FrameworkPropertyMetadata(new ItemsPanelTemplate(panel)));
            VerticalAlignmentProperty.OverrideMetadata(typeof(WindowCommands), new FrameworkPropertyMetadata(VerticalAlignment.Center));
        }
    }

    /// <summary>
    /// An empty subclass in this stub, so it looks and behaves as a plain WPF ProgressBar, unlike
    /// MahApps, whose MetroProgressBar has its own template with a moving-dots animation while
    /// indeterminate.
    /// </summary>
    public class MetroProgressBar : ProgressBar
    {
    }

    /// <summary>A content control that fades its content in when it is loaded.</summary>
    public class MetroContentControl : ContentControl
    {
        /// <summary>
        /// Only the opacity is animated in this stub, unlike MahApps, whose MetroContentControl
        /// also slides its content in sideways as it fades.
        /// </summary>
        public MetroContentControl()
        {
            Loaded += (sender, e) => BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(300)));
        }
    }

    public static class ControlsHelper
    {
        public static readonly DependencyProperty HeaderFontSizeProperty = DependencyProperty.RegisterAttached(
            "HeaderFontSize", typeof(double), typeof(ControlsHelper), new FrameworkPropertyMetadata(SystemFonts.MessageFontSize, OnHeaderFontSizeChanged));

        public static double GetHeaderFontSize(UIElement element)
        {
            return (double)element.GetValue(HeaderFontSizeProperty);
        }

        public static void SetHeaderFontSize(UIElement element, double value)
        {
            element.SetValue(HeaderFontSizeProperty, value);
        }

        /// <summary>
        /// Only a TabItem reacts to the value here, by taking it as its own FontSize, unlike
        /// MahApps, whose control templates bind their header text to this property instead.
        /// </summary>
        private static void OnHeaderFontSizeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // A tab item draws only its header itself (the selected content is hosted by the TabControl).
            if (d is TabItem tabItem)
                tabItem.FontSize = (double)e.NewValue;
        }
    }

    public enum PackIconMaterialKind
    {
        None,
        Account,
        AccountCheck,
        AccountPlus,
        ArrowUp,
        Close,
        ContentSave,
        Delete
    }

    /// <summary>An icon drawn from a 24x24 path, filled with the Foreground brush.</summary>
    public abstract class PackIconBase : Control
    {
        protected abstract Geometry Path { get; }

        protected static Geometry[] Freeze(params string[] paths)
        {
            var geometries = new Geometry[paths.Length];
            for (int i = 0; i < paths.Length; i++)
            {
                geometries[i] = string.IsNullOrEmpty(paths[i]) ? Geometry.Empty : Geometry.Parse(paths[i]);
                geometries[i].Freeze();
            }
            return geometries;
        }

        protected override Size MeasureOverride(Size constraint)
        {
            return new Size(Math.Min(16, constraint.Width), Math.Min(16, constraint.Height));
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            return arrangeBounds;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            // The whole box takes the mouse, as the icon's transparent background does in MahApps.
            drawingContext.DrawRectangle(Background ?? Brushes.Transparent, null, new Rect(RenderSize));
            double scale = Math.Min(RenderSize.Width, RenderSize.Height) / 24;
            if (scale <= 0)
                return;
            drawingContext.PushTransform(new TranslateTransform((RenderSize.Width - 24 * scale) / 2, (RenderSize.Height - 24 * scale) / 2));
            drawingContext.PushTransform(new ScaleTransform(scale, scale));
            drawingContext.DrawGeometry(Foreground, null, Path);
            drawingContext.Pop();
            drawingContext.Pop();
        }
    }

    /// <summary>A Material Design icon.</summary>
    public class PackIconMaterial : PackIconBase
    {
        private static readonly Geometry[] Paths = Freeze(
            "",
            "M12,4A4,4 0 0,1 16,8A4,4 0 0,1 12,12A4,4 0 0,1 8,8A4,4 0 0,1 12,4M12,14C16.42,14 20,15.79 20,18V20H4V18C4,15.79 7.58,14 12,14Z",
            "M21.1,12.5L22.5,13.91L15.97,20.5L12.5,17L13.9,15.59L15.97,17.67L21.1,12.5M10,17L13,20H3V18C3,15.79 6.58,14 11,14L12.89,14.11L10,17M11,4A4,4 0 0,1 15,8A4,4 0 0,1 11,12A4,4 0 0,1 7,8A4,4 0 0,1 11,4Z",
            "M15,14C12.33,14 7,15.33 7,18V20H23V18C23,15.33 17.67,14 15,14M6,10V7H4V10H1V12H4V15H6V12H9V10M15,12A4,4 0 0,0 19,8A4,4 0 0,0 15,4A4,4 0 0,0 11,8A4,4 0 0,0 15,12Z",
            "M13,20H11V8L5.5,13.5L4.08,12.08L12,4.16L19.92,12.08L18.5,13.5L13,8V20Z",
            "M19,6.41L17.59,5L12,10.59L6.41,5L5,6.41L10.59,12L5,17.59L6.41,19L12,13.41L17.59,19L19,17.59L13.41,12L19,6.41Z",
            "M15,9H5V5H15M12,19A3,3 0 0,1 9,16A3,3 0 0,1 12,13A3,3 0 0,1 15,16A3,3 0 0,1 12,19M17,3H5C3.89,3 3,3.9 3,5V19A2,2 0 0,0 5,21H19A2,2 0 0,0 21,19V7L17,3Z",
            "M19,4H15.5L14.5,3H9.5L8.5,4H5V6H19M6,19A2,2 0 0,0 8,21H16A2,2 0 0,0 18,19V7H6V19Z");

        public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
            nameof(Kind), typeof(PackIconMaterialKind), typeof(PackIconMaterial),
            new FrameworkPropertyMetadata(PackIconMaterialKind.None, FrameworkPropertyMetadataOptions.AffectsRender));

        public PackIconMaterialKind Kind
        {
            get => (PackIconMaterialKind)GetValue(KindProperty);
            set => SetValue(KindProperty, value);
        }

        protected override Geometry Path => Paths[(int)Kind];
    }

    public enum PackIconModernKind
    {
        None,
        Delete,
        Edit
    }

    /// <summary>A Modern UI icon.</summary>
    public class PackIconModern : PackIconBase
    {
        private static readonly Geometry[] Paths = Freeze(
            "",
            "M19,4H15.5L14.5,3H9.5L8.5,4H5V6H19M6,19A2,2 0 0,0 8,21H16A2,2 0 0,0 18,19V7H6V19Z",
            "M20.71,7.04C21.1,6.65 21.1,6 20.71,5.63L18.37,3.29C18,2.9 17.35,2.9 16.96,3.29L15.12,5.12L18.87,8.87M3,17.25V21H6.75L17.81,9.93L14.06,6.18L3,17.25Z");

        public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
            nameof(Kind), typeof(PackIconModernKind), typeof(PackIconModern),
            new FrameworkPropertyMetadata(PackIconModernKind.None, FrameworkPropertyMetadataOptions.AffectsRender));

        public PackIconModernKind Kind
        {
            get => (PackIconModernKind)GetValue(KindProperty);
            set => SetValue(KindProperty, value);
        }

        protected override Geometry Path => Paths[(int)Kind];
    }
}

// Stand-in for HandyControl (not served by any registry here): the controls, attached property and
// dialogs that UploadBadgeOffline's views use, written on plain WPF with only the members they call.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Markup;

[assembly: XmlnsDefinition("https://handyorg.github.io/handycontrol", "HandyControl.Controls")]

namespace HandyControl.Controls
{
    public class TabControl : System.Windows.Controls.TabControl
    {
    }

    public class TabItem : System.Windows.Controls.TabItem
    {
    }

    public class TextBox : System.Windows.Controls.TextBox
    {
    }

    public class ComboBox : System.Windows.Controls.ComboBox
    {
    }

    /// <summary>
    /// Labels a field: the title is put as a text line in front of the field in its panel, and the
    /// line is shown only while the field is.
    /// </summary>
    public static class InfoElement
    {
        public static readonly DependencyProperty TitleProperty = DependencyProperty.RegisterAttached(
            "Title", typeof(string), typeof(InfoElement), new PropertyMetadata(null, OnTitleChanged));

        public static string GetTitle(DependencyObject element) => (string)element.GetValue(TitleProperty);

        public static void SetTitle(DependencyObject element, string value) => element.SetValue(TitleProperty, value);

        private static void OnTitleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not FrameworkElement element) return;
            // Unlike HandyControl, which draws the title in the field's template, this adds a
            // separate TextBlock to the parent on Loaded, only if the parent is a Panel and only
            // once, and stores it in the field's Tag, so later title changes don't reach it.
            element.Loaded += (_, _) =>
            {
                if (element.Tag is TextBlock || element.Parent is not Panel panel) return;
                var label = new TextBlock { Text = GetTitle(element), Margin = new Thickness(0, 5, 0, 0) };
                label.SetBinding(UIElement.VisibilityProperty,
                    new Binding(nameof(UIElement.Visibility)) { Source = element });
                panel.Children.Insert(panel.Children.IndexOf(element), label);
                element.Tag = label;
            };
        }
    }

    public class PasswordBox : ContentControl
    {
        public static readonly DependencyProperty ShowEyeButtonProperty = DependencyProperty.Register(
            nameof(ShowEyeButton), typeof(bool), typeof(PasswordBox),
            new PropertyMetadata(false, (d, e) => ((PasswordBox)d)._eyeButton.Visibility =
                (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed));

        private readonly ToggleButton _eyeButton = new() { Content = "👁", Visibility = Visibility.Collapsed };
        private readonly TextBlock _plainText = new() { Visibility = Visibility.Collapsed };

        public PasswordBox()
        {
            var panel = new DockPanel();
            DockPanel.SetDock(_eyeButton, Dock.Right);
            panel.Children.Add(_eyeButton);
            panel.Children.Add(_plainText);
            panel.Children.Add(ActualPasswordBox);
            // The eye button shows the password as plain text while it is pressed in.
            _eyeButton.Checked += (_, _) => ShowPlain(true);
            _eyeButton.Unchecked += (_, _) => ShowPlain(false);
            Content = panel;
        }

        public System.Windows.Controls.PasswordBox ActualPasswordBox { get; } = new();

        public bool ShowEyeButton
        {
            get => (bool)GetValue(ShowEyeButtonProperty);
            set => SetValue(ShowEyeButtonProperty, value);
        }

        /// <summary>
        /// Only stored: nothing here reads it, whereas in HandyControl turning it off lets the
        /// password be bound through UnsafePassword.
        /// </summary>
        public bool IsSafeEnabled { get; set; } = true;

        public string Password
        {
            get => ActualPasswordBox.Password;
            set => ActualPasswordBox.Password = value ?? string.Empty;
        }

        private void ShowPlain(bool plain)
        {
            _plainText.Text = Password;
            _plainText.Visibility = plain ? Visibility.Visible : Visibility.Collapsed;
            ActualPasswordBox.Visibility = plain ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    /// <summary>
    /// A panel at one side of its area, shown while IsOpen. A Border, so its Background is drawn
    /// under its child.
    /// </summary>
    public class Drawer : Border
    {
        /// <summary>
        /// Opening only switches Visibility, without the mask and slide animation of HandyControl's
        /// Drawer.
        /// </summary>
        public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register(
            nameof(IsOpen), typeof(bool), typeof(Drawer),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, e) => ((Drawer)d).Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed));

        public static readonly DependencyProperty DockProperty = DependencyProperty.Register(
            nameof(Dock), typeof(Dock), typeof(Drawer),
            new PropertyMetadata(Dock.Right, (d, e) => ((Drawer)d).Align((Dock)e.NewValue)));

        public Drawer()
        {
            Visibility = Visibility.Collapsed;
            Background = System.Windows.SystemColors.WindowBrush;
            Align(Dock);
        }

        public bool IsOpen
        {
            get => (bool)GetValue(IsOpenProperty);
            set => SetValue(IsOpenProperty, value);
        }

        public Dock Dock
        {
            get => (Dock)GetValue(DockProperty);
            set => SetValue(DockProperty, value);
        }

        private void Align(Dock dock)
        {
            HorizontalAlignment = dock switch
            {
                Dock.Left => HorizontalAlignment.Left,
                Dock.Right => HorizontalAlignment.Right,
                _ => HorizontalAlignment.Stretch
            };
            VerticalAlignment = dock switch
            {
                Dock.Top => VerticalAlignment.Top,
                Dock.Bottom => VerticalAlignment.Bottom,
                _ => VerticalAlignment.Stretch
            };
        }
    }

    /// <summary>
    /// A tray icon through WinForms' NotifyIcon: a left click raises Click, a right click opens
    /// ContextMenu. It lives from Loaded until the application exits.
    /// </summary>
    public class NotifyIcon : FrameworkElement
    {
        public static readonly RoutedEvent ClickEvent = EventManager.RegisterRoutedEvent(
            nameof(Click), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(NotifyIcon));

        private System.Windows.Forms.NotifyIcon _icon;

        public NotifyIcon()
        {
            Loaded += (_, _) => Create();
        }

        public string Text { get; set; }

        public event RoutedEventHandler Click
        {
            add => AddHandler(ClickEvent, value);
            remove => RemoveHandler(ClickEvent, value);
        }

        private void Create()
        {
            if (_icon != null) return;
            // The icon is always the executable's associated one, since this class has no Icon
            // property as HandyControl's has, and Text is read only here, so later changes don't
            // reach the tray.
            _icon = new System.Windows.Forms.NotifyIcon
            {
                Text = Text ?? string.Empty,
                Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ??
                       System.Drawing.SystemIcons.Application,
                Visible = true
            };
            _icon.MouseClick += (_, e) =>
            {
                if (e.Button == System.Windows.Forms.MouseButtons.Left)
                {
                    RaiseEvent(new RoutedEventArgs(ClickEvent, this));
                }
                else if (e.Button == System.Windows.Forms.MouseButtons.Right && ContextMenu != null)
                {
                    ContextMenu.Placement = PlacementMode.MousePoint;
                    ContextMenu.IsOpen = true;
                }
            };
            System.Windows.Application.Current.Exit += (_, _) => _icon.Dispose();
        }
    }

    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText) => System.Windows.MessageBox.Show(messageBoxText);
    }

    /// <summary>Shows content in a modeless window over the main window until Close.</summary>
    public class Dialog
    {
        private Window _window;

        public static Dialog Show(object content)
        {
            // The content gets its own modeless window, whereas HandyControl's Dialog shows it
            // inside the window's own visual tree over a mask.
            var window = new Window
            {
                Content = content,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = System.Windows.Application.Current.MainWindow
            };
            window.Show();
            return new Dialog { _window = window };
        }

        public void Close() => _window.Close();
    }
}

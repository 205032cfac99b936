/*
 * Shared button bar for the wizard pages. Next and Back clicks are raised again as NextClicked and
 * BackClicked so each page can handle them itself. Cancel closes the main window directly, which
 * brings up MainWindow's exit confirmation. Two attached properties, ShowBack and EnableNext, both
 * default to true and control whether Back is visible and whether Next is enabled.
 */
namespace Evritra.Vantage.ServiceSetup.Views.UserControls
{
    using System;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for UcControlPanel.xaml
    /// </summary>
    public partial class UcControlPanel {
        public UcControlPanel()
        {
            InitializeComponent();

        }

        /// <summary>
        /// Events, so the pages can attach their handlers in XAML.
        /// </summary>
        public event EventHandler NextClicked;

        public event EventHandler BackClicked;
        #region ShowBack

        /// <summary>
        /// Registered as attached, but the change callback only acts when the target is a
        /// UcControlPanel. It runs only when the value changes, so the default true does not itself
        /// change the button.
        /// </summary>
        public static readonly DependencyProperty ShowBackProperty =
            DependencyProperty.RegisterAttached("ShowBack", typeof(bool), typeof(UcControlPanel),
                new UIPropertyMetadata(true, OnShowBackChanged));

        public static bool GetShowBack(DependencyObject obj)
        {
            return (bool)obj.GetValue(ShowBackProperty);
        }

        public static void SetShowBack(DependencyObject obj, bool value)
        {
            obj.SetValue(ShowBackProperty, value);
        }

        public static void OnShowBackChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as UcControlPanel)?.ToggleShowBack((bool)e.NewValue);
        }
        #endregion ShowBack

        #region EnableNext
        public static readonly DependencyProperty EnableNextProperty =
            DependencyProperty.RegisterAttached("EnableNext", typeof(bool), typeof(UcControlPanel),
                new UIPropertyMetadata(true, OnEnableNextChanged));

        public static bool GetEnableNext(DependencyObject obj)
        {
            return (bool)obj.GetValue(EnableNextProperty);
        }

        public static void SetEnableNext(DependencyObject obj, bool value)
        {
            obj.SetValue(EnableNextProperty, value);
        }

        public static void OnEnableNextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as UcControlPanel)?.EnableShowNext((bool)e.NewValue);
        }

        /// <summary>
        /// Calling this directly changes the button without updating EnableNext. A later set to the
        /// same property value then raises no callback.
        /// </summary>
        public void EnableShowNext(bool enabled)
        {
            BtnNext.IsEnabled = enabled;
        }

        #endregion
        private void BtnNext_Click(object sender, RoutedEventArgs e)
        {
            NextClicked?.Invoke(sender, e);
        }

        /// <summary>
        /// Uses Close rather than CloseApp, so the user is asked to confirm. Answering No leaves
        /// setup running.
        /// </summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            (Application.Current.MainWindow as MainWindow)?.Close();
        }

        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            BackClicked?.Invoke(sender, e);
        }

        private void ToggleShowBack(bool show)
        {
            // Collapsed rather than Hidden, so a hidden Back button takes no layout space.
            BtnBack.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}

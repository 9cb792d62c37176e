/*
 * Lets a WPF PasswordBox take part in data binding, since its Password is not a dependency
 * property. Setting Attach to true subscribes the box's PasswordChanged event, which copies each
 * new password into the PasswordBinding attached property. PasswordBinding binds two-way by
 * default, so the bound source receives typed text, and a value pushed from the source is written
 * back into the box. Both Attach and PasswordBinding must be set on the box for typing to reach
 * the source.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;
using System.Data.Entity;
using Serilog;
using System.Windows.Controls;
using System.Windows;

namespace MenuManager.Dialog
{
    public static class PasswordBoxHelper
    {
        /// <summary>
        /// Defaults to false, and the callback runs only when the value changes, so a box that
        /// never sets Attach never gets a handler.
        /// </summary>
        public static readonly DependencyProperty AttachProperty = DependencyProperty.RegisterAttached(
        "Attach", typeof(bool), typeof(PasswordBoxHelper), new PropertyMetadata(false, AttachPropertyChanged));

        public static readonly DependencyProperty PasswordBindingProperty = DependencyProperty.RegisterAttached(
        "PasswordBinding", typeof(string), typeof(PasswordBoxHelper), new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, PasswordBindingPropertyChanged));

        public static bool GetAttach(DependencyObject obj)
        {
            return (bool)obj.GetValue(AttachProperty);
        }

        public static void SetAttach(DependencyObject obj, bool value)
        {
            obj.SetValue(AttachProperty, value);
        }


        public static string GetPasswordBinding(DependencyObject obj)
        {
            return (string)obj.GetValue(PasswordBindingProperty);
        }

        public static void SetPasswordBinding(DependencyObject obj, string value)
        {
            obj.SetValue(PasswordBindingProperty, value);
        }


        /// <summary>
        /// Elements other than PasswordBox are ignored, so attaching to them has no effect.
        /// </summary>
        private static void AttachPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var passwordBox = d as PasswordBox;

            if (passwordBox == null)
                return;

            // Removing the handler first means setting Attach to true more than once still leaves
            // a single subscription, and setting it to false leaves none.
            passwordBox.PasswordChanged -= PasswordBox_PasswordChanged;

            if ((bool)e.NewValue)
            {
                passwordBox.PasswordChanged += PasswordBox_PasswordChanged;
            }
        }


        private static void PasswordBindingPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var passwordBox = d as PasswordBox;
            // Skipped when the box already holds the value, as it does after each keystroke, since
            // setting Password moves the caret to the start. A non-string value becomes null here.
            if (passwordBox != null && passwordBox.Password != e.NewValue as string)
            {
                passwordBox.Password = e.NewValue as string;
            }
        }


        /// <summary>
        /// Each password change lands here, and the PasswordBinding change it makes calls
        /// PasswordBindingPropertyChanged, which finds the values equal and leaves the box and its
        /// caret alone.
        /// </summary>
        private static void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            var passwordBox = sender as PasswordBox;
            if (passwordBox != null)
                SetPasswordBinding(passwordBox, passwordBox.Password);
        }
    }
}

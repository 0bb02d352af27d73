/*
 * A modal window with three text boxes filled from a settings object. OK copies the trimmed
 * arguments, the trimmed working directory and the parsed environment back into that same object,
 * then closes with a true result. Cancel leaves the object as it was. Whether anything is saved is
 * up to the caller, after ShowModal returns.
 */
using System;
using Microsoft.VisualStudio.PlatformUI;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Scaly.VisualStudio.Workspace
{
    /// <summary>
    /// The Launch Settings dialog, which changes the settings object when the operator presses
    /// OK; the caller keeps what OK leaves there.
    /// </summary>
    internal sealed class ScalyLaunchSettingsDialog : DialogWindow
    {
        /// <summary>
        /// The caller's own object, written only by Accept.
        /// </summary>
        private readonly ScalyLaunchSettings settings;
        private readonly TextBox arguments = new() { Margin = new Thickness(0, 2, 0, 10) };
        private readonly TextBox workingDirectory = new() { Margin = new Thickness(0, 2, 0, 10) };
        /// <summary>
        /// AcceptsReturn makes Enter add a line here instead of pressing the default OK button.
        /// </summary>
        private readonly TextBox environment = new()
        {
            AcceptsReturn = true,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            Height = 110,
            Margin = new Thickness(0, 2, 0, 10),
            FontFamily = new FontFamily("Consolas"),
        };

        public ScalyLaunchSettingsDialog(string file, ScalyLaunchSettings settings)
        {
            this.settings = settings;
            Title = "Scaly Launch Settings — " + file;
            Width = 520;
            // The width is fixed and the height follows the content; with NoResize the operator
            // cannot change either.
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // Neither maximising nor minimising anything while the window is up: it asks, and
            // OK and Cancel are the answer.
            HasMinimizeButton = false;
            HasMaximizeButton = false;

            arguments.Text = settings.Arguments;
            workingDirectory.Text = settings.WorkingDirectory;
            // This is NAME=value lines joined with CRLF, which SetEnvironment splits apart again
            // on OK.
            environment.Text = settings.EnvironmentText;

            Button ok = new() { Content = "OK", IsDefault = true, MinWidth = 75, Margin = new Thickness(0, 0, 8, 0) };
            ok.Click += (_, _) => Accept();
            // IsCancel closes the window with a false result on Escape or a click, without Accept,
            // so the settings are untouched.
            Button cancel = new() { Content = "Cancel", IsCancel = true, MinWidth = 75 };

            StackPanel buttons = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);

            StackPanel page = new() { Margin = new Thickness(12) };
            // The underscore marks the access key, and the label's Target moves focus to its text
            // box on Alt plus that key.
            page.Children.Add(Label("_Arguments:", arguments, "The command line after the program's name, as in a console: Ada Grace"));
            page.Children.Add(arguments);
            page.Children.Add(Label("_Working directory:", workingDirectory, "Empty: the folder of the .scaly file."));
            page.Children.Add(workingDirectory);
            page.Children.Add(Label("_Environment:", environment, "One NAME=value a line, added to Visual Studio's environment."));
            page.Children.Add(environment);
            page.Children.Add(buttons);
            Content = page;
        }

        /// <summary>
        /// Stacks the label over a dimmed, wrapping hint.
        /// </summary>
        private static UIElement Label(string text, Control target, string hint) => new StackPanel
        {
            Children =
            {
                new Label { Content = text, Target = target, Padding = new Thickness(0) },
                new TextBlock { Text = hint, Opacity = 0.7, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 1, 0, 0) },
            },
        };

        private void Accept()
        {
            settings.Arguments = arguments.Text.Trim();
            settings.WorkingDirectory = workingDirectory.Text.Trim();
            // SetEnvironment drops blank lines and lines with no name before '='.
            settings.SetEnvironment(environment.Text);
            // Setting a true DialogResult closes the window and makes ShowModal return true.
            DialogResult = true;
        }
    }
}

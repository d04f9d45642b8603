using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Dallazo.Desktop.Controls
{
    /// <summary>
    /// Start button for a project. Shows a play icon with a label when idle
    /// and a labelled spinner while the project is launching.
    /// </summary>
    public class ProjectRunButton : UserControl
    {
        /// <summary>
        /// Command invoked when the button is clicked.
        /// </summary>
        public static readonly StyledProperty<ICommand?> CommandProperty =
            AvaloniaProperty.Register<ProjectRunButton, ICommand?>(nameof(Command));

        /// <summary>
        /// True while the project is launching: the inner button is disabled so the command cannot
        /// run again, and the spinner panel replaces the icon and label. Defaults to false, the
        /// idle state.
        /// </summary>
        public static readonly StyledProperty<bool> IsLaunchingProperty =
            AvaloniaProperty.Register<ProjectRunButton, bool>(nameof(IsLaunching));

        /// <summary>
        /// Label shown next to the play icon while idle. Defaults to "Run".
        /// </summary>
        public static readonly StyledProperty<string?> IdleLabelProperty =
            AvaloniaProperty.Register<ProjectRunButton, string?>(nameof(IdleLabel), "Run");

        public ICommand? Command
        {
            get => GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        public bool IsLaunching
        {
            get => GetValue(IsLaunchingProperty);
            set => SetValue(IsLaunchingProperty, value);
        }

        public string? IdleLabel
        {
            get => GetValue(IdleLabelProperty);
            set => SetValue(IdleLabelProperty, value);
        }

        public ProjectRunButton()
        {
            // Loads the markup; without it the control has no button and these properties drive
            // nothing.
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}

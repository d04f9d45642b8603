/*
 * Avalonia user control with two styled properties, a running flag and a command; the wrappers
 * read and write through the property system, so bindings and styles see each change.
 */
using Avalonia.Controls;
using Avalonia;
using System.Windows.Input;

namespace Dallazo.Desktop.Controls
{
    public partial class ProjectStopButton : UserControl
    {
        // 상태 프로퍼티 (실행 여부)
        public static readonly StyledProperty<bool> IsRunningProperty =
            AvaloniaProperty.Register<ProjectStopButton, bool>(nameof(IsRunning));

        // 실행 명령 프로퍼티
        public static readonly StyledProperty<ICommand> CommandProperty =
            AvaloniaProperty.Register<ProjectStopButton, ICommand>(nameof(Command));

        /// <summary>
        /// No default is given at registration, so this stays false until set.
        /// </summary>
        public bool IsRunning
        {
            get => GetValue(IsRunningProperty);
            set => SetValue(IsRunningProperty, value);
        }

        /// <summary>
        /// Defaults to null until a command is assigned or bound.
        /// </summary>
        public ICommand Command
        {
            get => GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        public ProjectStopButton()
        {
            // Loads the paired AXAML markup that builds this control's content.
            InitializeComponent();
        }
    }
}

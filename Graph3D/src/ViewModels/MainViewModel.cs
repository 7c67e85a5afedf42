/*
 * Main screen state that ties together the function editor, the colour settings and the running
 * Graph3DGame. The constructor gets the shared FunctionViewModel from SimpleIoc and watches two
 * properties. A change of calculator mode switches dark mode on for 3D modes, and a change of the
 * colours' Legend flag updates legend visibility. Time, rotation, scale and position members read
 * or write Graph3DGame.Current, and most of them assume it exists. Refresh resets time and timer,
 * re-raises the visible properties, reloads the function editor and reapplies scale and centering,
 * while Restore first loads the last saved functions into the game and then calls Refresh.
 */
using System;
using System.Linq.Expressions;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;

namespace Graph3D.ViewModels
{
    public class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// UpdateScale uses this zoom: 0.4 for the 3D modes listed in Is3DMode and 0.6 for all
        /// others.
        /// </summary>
        private const float DEFAULT_2D_SCALE = 0.6f;
        private const float DEFAULT_3D_SCALE = 0.4f;

        private bool legendVisible;
        private bool darkMode = false;
        private float timeValue;
        private FunctionViewModel functionVM;
        private Legend legend;
        private bool timerEnabled;

        public MainViewModel()
        {
            // The type is registered only when absent, so GetInstance below always has a
            // registration, and building this view model again does not register twice.
            if (!SimpleIoc.Default.IsRegistered<FunctionViewModel>())
                SimpleIoc.Default.Register<FunctionViewModel>();

            functionVM = SimpleIoc.Default.GetInstance<FunctionViewModel>();

            // Dark mode follows the mode: it turns on for any 3D mode and off for 2D modes and the
            // calculator.
            functionVM.PropertyChanged += (sender, e) =>
            {
                switch (e.PropertyName)
                {
                    case nameof(FunctionViewModel.Mode):
                        IsDarkMode = Is3DMode(functionVM.Mode);
                        break;
                }
            };

            // The initial value is copied straight into the field, so no notification is raised
            // during construction.
            legendVisible = ViewModelLocator.SharedLocator.Colors.Legend;

            ViewModelLocator.SharedLocator.Colors.PropertyChanged += (sender, e) =>
            {
                switch (e.PropertyName)
                {
                    case nameof(ColorsViewModel.Legend):

                        IsLegendVisible = ViewModelLocator.SharedLocator.Colors.Legend;
                        break;
                }
            };
        }

        public bool IsLegendVisible
        {
            get => legendVisible;
            set
            {
                if (legendVisible != value)
                {
                    legendVisible = value;
                    RaisePropertyChanged(nameof(IsLegendVisible));
                }
            }
        }

        public Legend Legend
        {
            get => legend;
            set
            {
                if (legend != value)
                {
                    legend = value;
                    RaisePropertyChanged(nameof(Legend));
                    // Along with PropertyChanged, the new Legend, which may be null, goes out as a
                    // NotificationMessage with the notification text LegendChanged.
                    Messenger.Default.Send(new NotificationMessage<Legend>(value, "LegendChanged"));
                }
            }
        }

        public bool IsTouchEnabled => true;

        public bool IsDarkMode
        {
            get => darkMode;
            set
            {
                if (darkMode != value)
                {
                    darkMode = value;
                    RaisePropertyChanged(nameof(IsDarkMode));
                }
            }
        }

        public float TimeValue
        {
            get => timeValue;
            set
            {
                // With no game, the assignment is ignored entirely and the stored value stays as
                // it was.
                if (Graph3DGame.Current == null) return;

                // Input is clamped to 0..1; for example, 1.3 becomes 1.0 and -0.2 becomes 0.0. The
                // clamped value is what gets stored and sent to the game.
                var clamp = Microsoft.Xna.Framework.MathHelper.Clamp(value, 0.0f, 1.0f);

                // Only a difference of at least float.Epsilon counts as a change; equal values
                // skip both the update and the notification.
                if (!(Math.Abs(timeValue - clamp) < float.Epsilon))
                {
                    timeValue = clamp;
                    Graph3DGame.Current.CurrentTimeVar = clamp;
                    RaisePropertyChanged(nameof(TimeValue));
                }
            }
        }

        public bool IsTimerEnabled
        {
            get => timerEnabled;
            set
            {
                // The field is not assigned here: Play and Pause set timerEnabled themselves and
                // start or stop the game's timer.
                if (timerEnabled != value)
                {
                    if (value)
                        Play();
                    else
                        Pause();

                    RaisePropertyChanged(nameof(IsTimerEnabled));
                }
            }
        }

        /// <summary>
        /// IsTimeable, TimeTitle and IsRotating dereference Graph3DGame.Current without a check, so
        /// the game must exist before a binding reads them. TimeTitle shows two decimals; for
        /// example, 0.256 gives t=0.26.
        /// </summary>
        public bool IsTimeable => Graph3DGame.Current.ContainsTimeVariable();
        public string TimeTitle => "t=" + Graph3DGame.Current.CurrentTimeVar.ToString("0.00");

        public bool IsRotating
        {
            get => Graph3DGame.Current.RotationState == RotationState.Running;

            set
            {
                // There is no equality check here: every assignment sets the game's rotation state
                // and raises a notification.
                Graph3DGame.Current.RotationState = value ? RotationState.Running : RotationState.Paused;
                RaisePropertyChanged(nameof(IsRotating));
            }
        }

        public RelayCommand Home { get; set; }
        public RelayCommand Browse { get; set; }
        public RelayCommand Calculator { get; set; }
        public RelayCommand Options { get; set; }
        public RelayCommand Save { get; set; }
        public RelayCommand About { get; set; }

        public void ToggleRotation()
        {
            IsRotating = !IsRotating;
        }

        public void Play()
        {
            timerEnabled = true;
            Graph3DGame.Current.Play();
        }

        public void Pause()
        {
            timerEnabled = false;
            Graph3DGame.Current.Pause();
        }

        /// <summary>
        /// Cart3D, Param3D, Sphere, Vector3D and Implicit3D are the 3D modes; every other mode
        /// counts as 2D.
        /// </summary>
        private bool Is3DMode(CalculatorMode mode)
        {
            switch (mode)
            {
                case CalculatorMode.Cart3D:
                case CalculatorMode.Param3D:
                case CalculatorMode.Sphere:
                case CalculatorMode.Vector3D:
                case CalculatorMode.Implicit3D:
                    {
                        return true;
                    }
                default:
                    return false;
            }
        }

        public void UpdateScale(CalculatorMode mode)
        {
            Graph3DGame.Current.Scale = Is3DMode(mode) ? DEFAULT_3D_SCALE : DEFAULT_2D_SCALE;
        }

        public void UpdateScale()
        {
            UpdateScale(functionVM.Mode);
        }

        public void CenterPosition()
        {
            Graph3DGame.Current.Offset = Microsoft.Xna.Framework.Vector2.Zero;
        }

        public void Restore()
        {
            // Only the three functions are restored here; Refresh then reloads the editor and
            // reapplies view state.
            var lastFuncF = Settings.Current.LastFunctionF;
            var lastFuncG = Settings.Current.LastFunctionG;
            var lastFuncH = Settings.Current.LastFunctionH;

            Graph3DGame.Current.CurrentFunctionF = lastFuncF;
            Graph3DGame.Current.CurrentFunctionG = lastFuncG;
            Graph3DGame.Current.CurrentFunctionH = lastFuncH;

            Refresh();
        }

        public void Refresh()
        {
            // Writing the field directly skips the TimeValue setter, which would need the game and
            // would push the value to it.
            timeValue = 0.0f;
            // This pauses the game only if the timer was running; if it was already off, the
            // setter does nothing.
            IsTimerEnabled = false;

            RaisePropertyChanged(() => IsDarkMode);
            RaisePropertyChanged(() => IsRotating);
            RaisePropertyChanged(() => IsTimeable);
            RaisePropertyChanged(() => TimeValue);
            RaisePropertyChanged(() => IsLegendVisible);

            // A string message is also sent through the default messenger for listeners that are
            // not bound to this view model.
            Messenger.Default.Send("IsDarkModeChanged");

            functionVM.SelectedExpressionIndex = 0;
            functionVM.RaisePropertyChanged(nameof(FunctionViewModel.SelectedExpressionIndex));
            functionVM.Load();

            // The expressions are captured after Load and written back after SelectedModeIndex is
            // set. Whatever the mode assignment does to them, the loaded expressions are what
            // remain.
            var expressionF = functionVM.ExpressionF;
            var expressionG = functionVM.ExpressionG;
            var expressionH = functionVM.ExpressionH;

            functionVM.SelectedModeIndex = (int)functionVM.Mode;
            functionVM.ExpressionF = expressionF;
            functionVM.ExpressionG = expressionG;
            functionVM.ExpressionH = expressionH;

            functionVM.UpdateSelectedExpression();

            // The scale depends on functionVM.Mode, so it must follow the reload above.
            UpdateScale();

            CenterPosition();
        }

        /// <summary>
        /// Hides the base method with a public one that simply forwards to it, so other classes can
        /// raise notifications for this view model by name.
        /// </summary>
        public new void RaisePropertyChanged(string propertyName)
        {
            base.RaisePropertyChanged(propertyName);
        }
    }
}

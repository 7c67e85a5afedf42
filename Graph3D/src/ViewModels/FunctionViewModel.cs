/*
 * Backs the calculator and function-entry screen. It holds three editable expression slots (F, G,
 * H), the angle unit, the complex output mode and the last result, and turns button presses into
 * edits of whichever node has input focus, found through InputExtensions.GetFocusedExpression.
 * CalculateAsync evaluates ExpressionF off the UI thread and hands the outcome to ResultValue and
 * AnsValue; matrix and vector results are written back into ExpressionF rather than shown as text.
 * For graphing, Validate parses the non-empty slots and checks the ones the mode needs, Save
 * builds Function objects and gives them to Graph3DGame.Current, and Load turns the plotted
 * functions back into slot text. Most methods read or write shared state in Graph3DGame.Current,
 * Settings.Current and ViewModelLocator.SharedLocator, and the hold-to-repeat actions post their
 * repeats back to the caller's synchronization context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Threading;
using System.Numerics;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using System.Globalization;

using xFunc.Maths.Extensions;
using xFunc.Maths.Analyzers;
using xFunc.Maths.Expressions;
using xFunc.Maths.Expressions.Collections;
using xFunc.Maths.Expressions.Matrices;
using xFunc.Maths.Expressions.Hyperbolic;
using xFunc.Maths.Expressions.Trigonometric;
using xFunc.Maths.Expressions.Statistical;
using xFunc.Maths.Expressions.Programming;
using xFunc.Maths.Expressions.ComplexNumbers;
using xFunc.Maths;
using Vector = xFunc.Maths.Expressions.Matrices.Vector;
using Timer = System.Timers.Timer;

namespace Graph3D.ViewModels
{
    /// <summary>
    /// Two mode values are kept apart: SelectedMode is the editor's chosen mode and clears the
    /// three slots whenever it changes, while Mode records the mode of the functions last saved or
    /// loaded, and only Save and Load write it.
    /// </summary>
    public class FunctionViewModel : ViewModelBase
    {
        /// <summary>
        /// Candidate letters for a new integration or differentiation variable, tried in this order
        /// by GetIntegralVariable; the first letter that appears nowhere in the edited expression
        /// is used, so x is preferred while it is free.
        /// </summary>
        public static readonly char[] IntegralVariables = new char[]
        {
            'x', 'y', 'z',
            'a', 'b', 'j',
            'k', 'l', 'm', 'n'
        };

        /// <summary>
        /// Candidate letters for the counter of a new sum or product, tried in this order by
        /// GetCounterVariable; x and y are not in this list, so a counter is never given either of
        /// them from it.
        /// </summary>
        public static readonly char[] CounterVariables = new char[]
        {
            'k', 'l', 'm', 'n',
            'a', 'b', 'j', 'z'
        };

        /// <summary>
        /// Prefix that GetFormattedValue puts before a number or complex result when the result is
        /// approximated, used in place of '='.
        /// </summary>
        public static readonly char AlmostEqual = '≈';

        #region Propertys
        /// <summary>
        /// Number of decimal places Round keeps for each numeric entry of a matrix or vector result
        /// before it is written into ExpressionF.
        /// </summary>
        public int DecimalPlaces { get; set; } = 5;

        /// <summary>
        /// Text form of the current slot saved by Copy; Paste parses this text again rather than
        /// reusing a tree.
        /// </summary>
        public string CopiedValue { get; set; }

        /// <summary>
        /// Computed on every read from CopiedValue, so it becomes true after the first Copy of a
        /// non-empty expression.
        /// </summary>
        public bool CanPaste => !String.IsNullOrEmpty(CopiedValue);

        /// <summary>
        /// Receives a SelectionChanged call at the start of each hold-to-repeat action; those calls
        /// use ?., so a null service only skips the feedback.
        /// </summary>
        public Graph3D.Interfaces.IFeedbackService FeedbackService { get; private set; }

        /// <summary>
        /// Backing delegate of the SelectedModeChanged event; it is protected so a derived class
        /// can combine or invoke it, and RaiseSelectedModeChanged invokes it with empty arguments.
        /// </summary>
        protected EventHandler selectedModeChanged;

        private CalculatorMode selectedMode;
        /// <summary>
        /// Index of the slot being edited, where 0 maps to ExpressionF, 1 to ExpressionG and 2 to
        /// ExpressionH in CurrentExpression.
        /// </summary>
        private int expressionIndex;
        /// <summary>
        /// Both result fields are object because a calculation can give a number, bool, Complex,
        /// string, array or expression tree, and the setters switch on the runtime type.
        /// </summary>
        private object ansValue;
        private object resultValue;
        private bool isCalculating;
        /// <summary>
        /// Each hold-to-repeat action owns its own token source and timer, so releasing one button
        /// stops only that action and leaves the others running.
        /// </summary>
        private CancellationTokenSource cursorLeftTokenSource;
        private CancellationTokenSource cursorRightTokenSource;
        private CancellationTokenSource deleteTokenSource;
        private CalculatorMode calculatorMode;
        private Timer cursorLeftTimer;
        private Timer cursorRightTimer;
        private Timer deleteTimer;
        /// <summary>
        /// Cached facts about resultValue, recomputed in the ResultValue setter so bindings read
        /// them without testing the value's type again.
        /// </summary>
        private bool isComplexResult;
        private bool isScientificResult;
        private ScientificNumber? scientificResult;
        private ComplexMode outputMode;
        /// <summary>
        /// Starts at radians; the constructor then copies the saved unit in through the Measurement
        /// setter.
        /// </summary>
        private AngleMeasurement measurement = AngleMeasurement.Rad;
        #endregion

        /// <summary>
        /// Initializes a new instance of the FunctionViewModel class.
        /// </summary>
        public FunctionViewModel(Graph3D.Interfaces.IFeedbackService feedbackService)
        {
            this.FeedbackService = feedbackService;
            this.calculatorMode = CalculatorMode.Calculator;

            // Written to the field rather than the property, so construction neither writes the
            // setting back nor raises OutputMode.
            this.outputMode = Settings.Current.OutputMode;
            // Every slot starts as an empty text expression; later code such as Clear calls
            // methods on ExpressionF, G and H without null checks.
            this.ExpressionF = new TextExpression();
            this.ExpressionG = new TextExpression();
            this.ExpressionH = new TextExpression();

            // Assigned through the property: when the saved unit differs from the initial radians
            // the setter stores it to Settings again and raises AngleMeasurementChanged, while a
            // saved Rad changes nothing.
            this.Measurement = Settings.Current.AngleMeasurement;
        }

        #region Events
        /// <summary>
        /// Custom accessors route subscriptions to the protected selectedModeChanged field, which
        /// RaiseSelectedModeChanged fires.
        /// </summary>
        public event EventHandler SelectedModeChanged
        {
            add { this.selectedModeChanged += value; }
            remove { this.selectedModeChanged -= value; }
        }

        /// <summary>
        /// Raised by the Measurement setter after all the dependent property notifications.
        /// </summary>
        public event EventHandler AngleMeasurementChanged;
        /// <summary>
        /// Raised only through RaiseDismissedEvent.
        /// </summary>
        public event EventHandler Dismissed;
        #endregion

        /// <summary>
        /// The selected calculator mode.
        /// </summary>
        public CalculatorMode SelectedMode
        {
            get
            {
                return this.selectedMode;
            }
            set
            {
                // Only a real change runs the reset, so assigning the mode that is already
                // selected keeps the typed expressions and result.
                if (this.selectedMode != value)
                {
                    this.selectedMode = value;

                    // The three slots are replaced with new empty objects rather than cleared, and
                    // the result is dropped; Validate asks for a different set of slots in each
                    // mode, so old text would not fit the new one.
                    this.ExpressionF = new TextExpression();
                    this.ExpressionG = new TextExpression();
                    this.ExpressionH = new TextExpression();
                    // Assigning the index raises CurrentExpression and pushes the new empty
                    // ExpressionF into the game's expression container with focus.
                    this.SelectedExpressionIndex = 0;
                    this.ResultValue = null;

                    // IsGraphMode, IsComplexResult and IsResultVisible all depend on the mode or
                    // on the cleared result, so they are raised here as well.
                    RaisePropertyChanged(() => this.SelectedMode);
                    RaisePropertyChanged(() => this.IsGraphMode);
                    RaisePropertyChanged(() => this.IsComplexResult);
                    RaisePropertyChanged(() => this.IsResultVisible);

                    // The event fires last, after the state and all notifications are consistent.
                    RaiseSelectedModeChanged();
                }
            }
        }

        /// <summary>
        /// Gets if the calculator in graph mode.
        /// </summary>
        public bool IsGraphMode => this.SelectedMode != CalculatorMode.Calculator;

        /// <summary>
        /// Integer view of SelectedMode for bindings that work with an index; an incoming int is
        /// cast to CalculatorMode with no range check, and an unchanged value does nothing.
        /// </summary>
        public int SelectedModeIndex
        {
            get
            {
                return (int)this.SelectedMode;
            }
            set
            {
                if (value != (int)this.SelectedMode)
                {
                    // The SelectedMode setter performs the reset and raises its own notifications;
                    // this adds only the index notification.
                    this.SelectedMode = (CalculatorMode)value;
                    RaisePropertyChanged(() => this.SelectedModeIndex);
                }
            }
        }

        /// <summary>
        /// Read by Insert&lt;T&gt; and InsertExpression to choose the hyperbolic form of each
        /// trigonometric and inverse trigonometric function.
        /// </summary>
        public bool IsHyperbolic { get; set; }

        /// <summary>
        /// Set by CalculateAsync when the expression contains a definite integral;
        /// GetFormattedValue then prefixes numbers and complex values with ≈.
        /// </summary>
        public bool IsApproximated { get; set; }

        /// <summary>
        /// Radio-style flags: setting one to true selects its unit, and setting any of them to
        /// false is ignored, so clearing a flag alone never leaves the unit unset.
        /// </summary>
        public bool IsRadian
        {
            get { return this.Measurement == AngleMeasurement.Rad; }
            set
            {
                if (value)
                    this.Measurement = AngleMeasurement.Rad;
            }
        }

        public bool IsGradian
        {
            get { return this.Measurement == AngleMeasurement.Gra; }
            set
            {
                if (value)
                    this.Measurement = AngleMeasurement.Gra;
            }
        }

        public bool IsDegree
        {
            get { return this.Measurement == AngleMeasurement.Deg; }
            set
            {
                if (value)
                    this.Measurement = AngleMeasurement.Deg;
            }
        }

        /// <summary>
        /// Short label for the current unit; a Measurement value other than the three listed gives
        /// null.
        /// </summary>
        public string FormattedMeasurement
        {
            get
            {
                switch (this.Measurement)
                {
                    case AngleMeasurement.Deg:
                        return "DEG";
                    case AngleMeasurement.Gra:
                        return "GRA";
                    case AngleMeasurement.Rad:
                        return "RAD";
                }
                return null;
            }
        }

        #region Expression
        public AngleMeasurement Measurement
        {
            get => measurement;
            set
            {
                // Equal values return early, so the saved setting, the notifications and the event
                // only see real changes.
                if (this.measurement != value)
                {
                    this.measurement = value;

                    // The choice is saved to Settings at once, then the label and every unit flag
                    // are raised, since each of them reads measurement.
                    Settings.Current.AngleMeasurement = this.measurement;
                    RaisePropertyChanged(() => this.Measurement);
                    RaisePropertyChanged(() => this.FormattedMeasurement);
                    RaisePropertyChanged(() => this.IsRadian);
                    RaisePropertyChanged(() => this.IsGradian);
                    RaisePropertyChanged(() => this.IsDegree);

                    AngleMeasurementChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Gets or sets the expression for the f(x) function.
        /// </summary>
        public TextExpression ExpressionF { get; internal set; }

        /// <summary>
        /// Gets or sets the expression for the g(x) function.
        /// </summary>
        public TextExpression ExpressionG { get; internal set; }

        /// <summary>
        /// Gets or sets the expression for the h(x) function.
        /// </summary>
        public TextExpression ExpressionH { get; internal set; }

        /// <summary>
        /// Gets or sets the current expression.
        /// </summary>
        public TextExpression CurrentExpression
        {
            get
            {
                // Any index outside 0 to 2 yields null.
                switch (this.SelectedExpressionIndex)
                {
                    case 0: return this.ExpressionF;
                    case 1: return this.ExpressionG;
                    case 2: return this.ExpressionH;
                }
                return null;
            }
            internal set
            {
                // For an index outside 0 to 2 no slot is replaced, yet the notification and the
                // refocus still run.
                switch (this.SelectedExpressionIndex)
                {
                    case 0:
                        this.ExpressionF = value;
                        break;
                    case 1:
                        this.ExpressionG = value;
                        break;
                    case 2:
                        this.ExpressionH = value;
                        break;
                }
                // After the notification, UpdateSelectedExpression puts the new tree into the
                // game's container and gives it input focus.
                RaisePropertyChanged(() => this.CurrentExpression);

                UpdateSelectedExpression();
            }
        }

        /// <summary>
        /// Does nothing before the game exists; otherwise the container shows the current slot's
        /// tree and that tree takes input focus, which later key presses find through
        /// GetFocusedExpression.
        /// </summary>
        public void UpdateSelectedExpression()
        {
            if (Graph3DGame.Current == null)
                return;
            Graph3DGame.Current.ExpressionContainer.Expression = this.CurrentExpression;
            this.CurrentExpression.Focus();
        }

        public int SelectedExpressionIndex
        {
            get
            {
                return this.expressionIndex;
            }
            // There is no equality check or range check: assigning the same index again still
            // raises both notifications and refocuses the slot.
            set
            {
                
                // update input focus
                this.expressionIndex = value;
                // CurrentExpression is raised too because its getter depends on the index.
                this.RaisePropertyChanged("SelectedExpressionIndex");
                this.RaisePropertyChanged("CurrentExpression");
                UpdateSelectedExpression();
            }
        }

        /// <summary>
        /// Gets or sets the calculator mode.
        /// </summary>
        public CalculatorMode Mode
        {
            // Records the mode of the plotted functions; Save and Load set it, while SelectedMode
            // tracks the editor.
            get
            {
                return this.calculatorMode;
            }
            set
            {
                if (this.calculatorMode != value)
                {
                    this.calculatorMode = value;
                    this.RaisePropertyChanged(() => this.Mode);
                }
            }
        }

        /// <summary>
        /// Changes the output mode.
        /// </summary>
        public ComplexMode OutputMode
        {
            get
            {
                return this.outputMode;
            }
            set
            {
                if (this.outputMode != value)
                {
                    this.outputMode = value;

                    // The value is saved to Settings at once; FormattedResultValue is raised
                    // because FormatComplex reads OutputMode to choose rectangular or polar text.
                    Settings.Current.OutputMode = value;
                    RaisePropertyChanged(() => this.OutputMode);
                    RaisePropertyChanged(() => this.FormattedResultValue);
                }
            }
        }

        /// <summary>
        /// Gets and sets the ans value.
        /// </summary>
        public object AnsValue
        {
            get
            {
                return this.ansValue;
            }
            set
            {
                // Both operands are object, so != compares references: a freshly boxed number
                // counts as a change even when its value equals the old one.
                if (this.ansValue != value)
                {
                    // Calculate reads this on the next run and registers it as the body of the
                    // zero-argument ans function.
                    this.ansValue = value;
                    RaisePropertyChanged(() => this.AnsValue);
                }
            }
        }

        /// <summary>
        /// Gets and sets the result value.
        /// </summary>
        public object ResultValue
        {
            get
            {
                return this.resultValue;
            }
            set
            {
                if (this.resultValue != value)
                {
                    this.resultValue = value;
                    RaisePropertyChanged(() => this.ResultValue);

                    // The type flags are derived from the new value here. Example: a double that
                    // ScientificNumber.IsScientificNumber accepts sets IsScientificResult and
                    // caches a ScientificNumber built from it, while any other value, null
                    // included, clears ScientificResult to null.
                    this.IsComplexResult = this.ResultValue is Complex;
                    this.IsScientificResult = this.ResultValue is double && ScientificNumber.IsScientificNumber((double)this.ResultValue);
                    this.ScientificResult = this.IsScientificResult ?
                        new ScientificNumber((double)this.ResultValue) :
                        ((ScientificNumber?)null);
                    // Raised once the type flags match the new value.
                    RaisePropertyChanged(() => this.IsResultVisible);

                    // Values that are neither an IExpression nor a Fraction, such as numbers,
                    // strings, bools and Complex, only need their text refreshed, so the setter
                    // stops here.
                    if (!((value is IExpression) || value is Fraction))
                    {
                        this.RaisePropertyChanged(() => this.FormattedResultValue);
                        return;
                    }

                    // Expression results are not formatted as text; ShowResult writes them into
                    // the editor instead, which is why IsResultVisible stays false for them.
                    if (value is IExpression)
                    {
                        // A matrix or vector is first evaluated into its components and then each
                        // numeric entry is rounded to DecimalPlaces; each step returns its input
                        // unchanged on failure. Example: with 5 places an entry 0.1234567 becomes
                        // 0.12346.
                        if (value is Matrix || value is Vector)
                        {
                            value = this.CalculateComponents((IExpression)value);
                            value = this.Round((IExpression)value, DecimalPlaces);
                        }
                        this.ShowResult((IExpression)value);
                    }
                }
            }
        }

        /// <summary>
        /// Gets the formatted result value.
        /// </summary>
        public string FormattedResultValue
        {
            get
            {
                // For a scientific result only the base is formatted here; the Exponent property
                // carries the power for separate display.
                if (!this.ScientificResult.HasValue)
                    return this.GetFormattedValue(this.ResultValue, this.IsApproximated);
                return this.GetFormattedValue(this.ScientificResult.Value.Base, this.IsApproximated);
            }
        }

        /// <summary>
        /// Gets if the formatted value is a complex number.
        /// </summary>
        public bool IsComplexResult
        {
            get
            {
                // Graph modes never report a complex result, whatever the stored flag holds; the
                // SelectedMode setter raises this property so bindings pick up the change of mode.
                return !this.IsGraphMode && this.isComplexResult;
            }
            private set
            {
                // No equality check, so every ResultValue assignment raises this property.
                this.isComplexResult = value;
                this.RaisePropertyChanged(() => this.IsComplexResult);
            }
        }

        /// <summary>
        /// Gets if the result is a scientific number.
        /// </summary>
        public bool IsScientificResult
        {
            get
            {
                return this.isScientificResult;
            }
            private set
            {
                if (value != this.isScientificResult)
                {
                    this.isScientificResult = value;
                    this.RaisePropertyChanged(() => this.IsScientificResult);
                }
            }
        }

        /// <summary>
        /// Gets the scientific result.
        /// </summary>
        public ScientificNumber? ScientificResult
        {
            get
            {
                return this.scientificResult;
            }
            // Exponent is computed from this value, so both are raised together.
            private set
            {
                this.scientificResult = value;
                this.RaisePropertyChanged(() => this.ScientificResult);
                this.RaisePropertyChanged(() => this.Exponent);
            }
        }

        /// <summary>
        /// Gets the exponent of the scientific result.
        /// If the result is not a scientific number, the property value is null.
        /// </summary>
        public int? Exponent => this.ScientificResult?.Exponent;

        /// <summary>
        /// Gets if only the result text is visible.
        /// </summary>
        public bool IsResultVisible
        {
            // True only for non-null values of the listed types. Example: a Complex result gives
            // true, while a Matrix gives false because it is written into ExpressionF instead of
            // shown as text.
            get
            {
                return this.ResultValue != null && (
                    this.ResultValue is string ||
                    this.ResultValue is double ||
                    this.ResultValue is short ||
                    this.ResultValue is int ||
                    this.ResultValue is long ||
                    this.ResultValue is byte ||
                    this.ResultValue is bool ||
                    this.ResultValue is Complex);
            }
        }

        /// <summary>
        /// Gets and sets if the calculator is calculating the value.
        /// </summary>
        public bool IsCalculating
        {
            // Set true by CalculateAsync before its task starts and back to false in the
            // continuation on the captured context.
            get
            {
                return this.isCalculating;
            }
            set
            {
                if (value != this.isCalculating)
                {
                    this.isCalculating = value;
                    this.RaisePropertyChanged(() => this.IsCalculating);
                }
            }
        }

        /// <summary>
        /// The first assignment fills ExpressionF; the second goes through the CurrentExpression
        /// setter, so the slot at SelectedExpressionIndex also receives the result and the editor
        /// is refocused. With index 0 both refer to ExpressionF.
        /// </summary>
        private void ShowResult(IExpression resultExpression)
        {
            ExpressionF = resultExpression.ToTextExpression();
            CurrentExpression = ExpressionF;
        }
        #endregion

        /// <summary>
        /// Raise the SelectedModeChanged event.
        /// </summary>
        public void RaiseSelectedModeChanged()
        {
            selectedModeChanged?.Invoke(this, EventArgs.Empty);
        }
        
        public void CalculateAsync()
        {
            // The expression's text and angle unit are captured before the task starts, so edits
            // made to ExpressionF while it runs do not affect this calculation.
            var expression = new TextExpression(this.ExpressionF?.ToString());
            var measurement = this.Measurement;
            // Written inside the task and read in the continuation; ContinueWith runs the
            // continuation only after the task ends, so it sees the final value.
            bool approximated = false;
            this.IsCalculating = true;
            // The continuation is scheduled on the synchronization context current at this call,
            // so CalculateAsync has to be called from a thread that has one;
            // TaskScheduler.FromCurrentSynchronizationContext throws InvalidOperationException
            // otherwise.
            Task.Factory.StartNew(() =>
            {
                // calc approximation
                try
                {
                    // This parse only detects a definite integral to mark the result approximate;
                    // a parse failure is swallowed and leaves the flag false, and Calculate then
                    // parses again, where the same error faults the task.
                    Parser parser = new Parser();
                    var exp = parser.Parse(expression.ToString());
                    approximated = exp.Contains<xFunc.Maths.Expressions.DefiniteIntegral>();
                }
                catch
                {

                }
                // Calculate returns null for blank text or for a caught evaluation error, and the
                // continuation treats that null like a fault.
                return this.Calculate(expression, measurement);
            }).ContinueWith((task) =>
            {
                // The checks are ordered so task.Result is read only after IsFaulted has ruled out
                // a fault, since reading Result of a faulted task rethrows. Any fault or null
                // result shows the Error resource text and clears AnsValue, so the next Calculate
                // registers no ans function.
                if (!task.IsFaulted && task.Exception == null && task.IsCompleted && task.Result != null)
                {
                    // IsApproximated is set before ResultValue because the ResultValue setter
                    // raises FormattedResultValue, which reads this flag.
                    this.IsApproximated = approximated;
                    this.ResultValue = task.Result;
                    this.AnsValue = task.Result;
                }
                else
                {
                    this.ResultValue = Graph3D.Resources.AppResources.Error;
                    this.AnsValue = null;
                }
                this.IsCalculating = false;
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        [Obsolete]
        private string GetFormattedValue(object value, bool approximated)
        {
            // Prefix for numbers and complex values only; NaN, infinities and bools always use '='
            // and a string result has no prefix.
            char c = approximated ? AlmostEqual : '=';

            // Each supported integer type is widened to double so one path formats them all.
            // Example: the int 7 becomes 7.0 and, without approximation, prints as '=7'.
            double d = 0;
            if (value is double d1) d = d1;
            if (value is int i) d = i;
            if (value is short s) d = s;
            if (value is long l) d = l;
            if (value is byte b) d = b;
            if ((value is double || value is int || value is short || value is long || value is byte))
            {
                

                // NaN becomes the not-defined label and infinities become the ∞ sign, whatever
                // IsApproximated says.
                if (double.IsNaN(d))
                {
                    return "=" + FormatHelper.NOT_DEFINED;
                }
                else if (double.IsPositiveInfinity(d))
                {
                    return "=∞";
                }
                else if (double.IsNegativeInfinity(d))
                {
                    return "=-∞";
                }

                // Invariant culture keeps '.' as the decimal separator on any device locale.
                // Example: 0.5 with approximation gives '≈0.5'.
                return c + d.ToString(CultureInfo.InvariantCulture);
            }
            else if (value is bool bValue)
            {
                // bool.ToString gives 'True' or 'False', so this shows '=True' or '=False'.
                return "=" + bValue.ToString();
            }
            else if (value is Complex complex)
            {
                return c + FormatComplex(complex, this.OutputMode);
            }
            else if (value is string resultStr)
                return resultStr ?? string.Empty;
            // Any other type, null included, gives an empty string; a string result, such as the
            // Error text CalculateAsync stores, is shown as it is by the branch above.
            return string.Empty;
        }

        [Obsolete]
        private string FormatComplex(Complex complex, ComplexMode complexMode)
        {
            // The layout follows OutputMode: rectangular and polar each go to their FormatHelper
            // routine, and any other ComplexMode gives an empty string.
            if (complexMode == ComplexMode.Rectangle)
            {
                return FormatHelper.FormatRectangular(complex, 10, 17, 7);
            }
            else if (complexMode == ComplexMode.Polar)
            {
                return FormatHelper.FormatPolar(complex, 7, 5);
            }

            return string.Empty;
        }
        #region Calculator actions

        /// <summary>
        /// Inserts a digit character.
        /// </summary>
        public void InsertDigit(string digit)
        {
            char c;
            // char.TryParse succeeds only for a string of exactly one character, so empty or
            // longer input is ignored.
            if (char.TryParse(digit, out c))
            {
                this.InsertDigit(c);
            }
        }

        /// <summary>
        /// Inserts a digit character.
        /// </summary>
        public void InsertDigit(char c)
        {
            // Acts on whatever node has input focus: text receives the character at its cursor, a
            // variable slot such as a sum counter is renamed to it, and focus on any other node
            // ignores the key.
            var exp = InputExtensions.GetFocusedExpression();
            if (exp is TextExpression text)
            {
                text.Insert(c);
            }
            else if (exp is Variable variable)
            {
                variable.Name = c.ToString();
            }
        }

        /// <summary>
        /// The size-taking insert methods act only when a text expression has focus;
        /// Insert&lt;T&gt; reaches the same methods after asking for the size through a message.
        /// </summary>
        public void InsertVector(int size)
        {
            var focused = InputExtensions.GetFocusedExpression();
            if (focused is TextExpression text)
            {
                text.InsertVector(size);
            }
        }

        public void InsertMultiCondition(int size)
        {
            var focused = InputExtensions.GetFocusedExpression();
            if (focused is TextExpression text)
            {
                text.InsertMultiCondition(size);
            }
        }

        public void InsertMatrix(int columns, int rows)
        {
            var focused = InputExtensions.GetFocusedExpression();
            if (focused is TextExpression text)
            {
                text.InsertMatrix(columns, rows);
            }
        }

        public void InsertTranspose(int columns, int rows)
        {
            var focused = InputExtensions.GetFocusedExpression();
            if (focused is TextExpression text)
            {
                text.InsertTranspose(columns, rows);
            }
        }

        public void InsertInverse(int columns, int rows)
        {
            var focused = InputExtensions.GetFocusedExpression();
            if (focused is TextExpression text)
            {
                text.InsertInverse(columns, rows);
            }
        }

        public void Solve(string variable = "x")
        {
            // Wraps the current slot in a Solve node whose second argument is a new text holding
            // x, and places that node inside a new text expression. Both arguments get the Solve
            // node as their parent, as Delete and the insert helpers climb Parent links from a
            // focused node.
            TextExpression exp = this.CurrentExpression;

            TextExpression text = new TextExpression("x");
            Solve solve = new Solve(new IExpression[] { exp, text }, 2);
            exp.Parent =
                text.Parent = solve;
            
            solve.Parent = this.CurrentExpression;

            TextExpression textResult = new TextExpression(solve);

            // The CurrentExpression setter stores the wrapper into the selected slot and focuses
            // it, so the Focus call after it moves focus back into the original expression, now
            // the first argument.
            CurrentExpression = textResult;
            exp.Focus();
        }

        /// <summary>
        /// Inserts a expression
        /// </summary>
        public void Insert<T>() where T : IExpression
        {
            // Works only when a text expression has focus, and types not listed below insert
            // nothing. The focused node is captured now, so the size callbacks further down insert
            // into it later even if focus has moved by then.
            TextExpression exp = InputExtensions.GetFocusedExpression() as TextExpression;
            if (exp != null)
            {
                Type type = typeof(T);
                if (type == typeof(Matrix))
                {
                    // Constructs that need dimensions ask for them through the MVVM Light
                    // messenger; a recipient of this message calls back with a column and row
                    // tuple, or null to cancel, and nothing is inserted for null.
                    Messenger.Default.Send(new NotificationMessageAction<(int, int)?>("InsertMatrix", n =>
                    {
                        if (n != null)
                            exp.InsertMatrix(n.Value.Item1, n.Value.Item2);
                    }));
                }
                else if (type == typeof(Transpose))
                {
                    Messenger.Default.Send(new NotificationMessageAction<(int, int)?>("InsertTranspose", n =>
                    {
                        if (n != null)
                            exp.InsertTranspose(n.Value.Item1, n.Value.Item2);
                    }));
                }
                else if (type == typeof(Inverse))
                {
                    Messenger.Default.Send(new NotificationMessageAction<(int, int)?>("InsertInverse", n =>
                    {
                        if (n != null)
                            exp.InsertInverse(n.Value.Item1, n.Value.Item2);
                    }));
                }
                else if (type == typeof(Vector))
                {
                    // Vector requests carry a plain int, and only a positive length inserts a
                    // vector.
                    Messenger.Default.Send(new NotificationMessageAction<int>("InsertVector", n =>
                    {
                        if (n > 0)
                            exp.InsertVector(n);
                    }));
                }
                else if (type == typeof(Im))
                {
                    // Functions that have a name in InsertExpression are routed through it, so
                    // both entry points share one insertion switch.
                    this.InsertExpression("im");
                }
                else if (type == typeof(Re))
                {
                    this.InsertExpression("re");
                }
                else if (type == typeof(Phase))
                {
                    this.InsertExpression("arg");
                }
                else if (type == typeof(Determinant))
                {
                    this.InsertExpression("det");
                }
                else if (type == typeof(Pow))
                {
                    this.InsertExpression("power");
                }
                else if (type == typeof(Log))
                {
                    this.InsertExpression("log");
                }
                else if (type == typeof(Ln))
                {
                    this.InsertExpression("ln");
                }
                else if (type == typeof(Lg))
                {
                    this.InsertExpression("lg");
                }
                else if (type == typeof(Lb))
                {
                    this.InsertExpression("lb");
                }
                else if (type == typeof(Div))
                {
                    this.InsertExpression("div");
                }
                else if (type == typeof(Sqrt))
                {
                    this.InsertExpression("sqrt");
                }
                else if (type == typeof(Root))
                {
                    this.InsertExpression("root");
                }                
                else if (type == typeof(Abs))
                {
                    this.InsertExpression("abs");
                }
                else if (type == typeof(Floor))
                {
                    this.InsertExpression("floor");
                }
                else if (type == typeof(Ceil))
                {
                    this.InsertExpression("ceil");
                }
                else if (type == typeof(Round) || type == typeof(RoundUnary))
                {
                    // Both rounding node types map to the same inserted function.
                    this.InsertExpression("round");
                }
                else if (type == typeof(Sum))
                {
                    // Sum and Product take the first counter letter not yet used in the
                    // expression; integrals and derivatives draw from the integration letter list
                    // instead.
                    exp.InsertSum(this.GetCounterVariable());
                }
                else if (type == typeof(Product))
                {
                    exp.InsertProduct(this.GetCounterVariable());
                }
                else if (type == typeof(DefiniteIntegral))
                {
                    exp.InsertIntegral(this.GetIntegralVariable());
                }
                else if (type == typeof(Derivative))
                {
                    exp.InsertDerivative(this.GetIntegralVariable());
                }
                else if (type == typeof(NDerivative))
                {
                    // The n-th derivative starts with 2 in its order slot, which the user can then
                    // edit.
                    exp.InsertNDerivative(this.GetIntegralVariable(), new TextExpression("2"));
                }
                else if (type == typeof(MultiCondition))
                {
                    this.InsertExpression("multicondition");
                }
                else if (type == typeof(Solve))
                {
                    this.InsertExpression("solve");
                }
                else if (type == typeof(Sign))
                {
                    this.InsertExpression("sign");
                }
                else if (type == typeof(Fract))
                {
                    this.InsertExpression("fract");
                }
                else if (type == typeof(Fact))
                {
                    // The factorial is typed as the '!' character through InsertDigit rather than
                    // built as a node.
                    this.InsertDigit('!');
                }
                else if (type == typeof(Sin))
                {
                    // Each trigonometric type picks its hyperbolic form when IsHyperbolic is set.
                    if (IsHyperbolic)
                        exp.InsertSinh();
                    else
                        exp.InsertSin();
                }
                else if (type == typeof(Cos))
                {
                    if (IsHyperbolic)
                        exp.InsertCosh();
                    else
                        exp.InsertCos();
                }
                else if (type == typeof(Tan))
                {
                    if (IsHyperbolic)
                        exp.InsertTanh();
                    else
                        exp.InsertTan();
                }
                else if (type == typeof(Sec))
                {
                    if (IsHyperbolic)
                        exp.InsertSech();
                    else
                        exp.InsertSec();
                }
                else if (type == typeof(Cot))
                {
                    if (IsHyperbolic)
                        exp.InsertCoth();
                    else
                        exp.InsertCot();
                }
                else if (type == typeof(Csc))
                {
                    if (IsHyperbolic)
                        exp.InsertCsch();
                    else
                        exp.InsertCsc();
                }
                else if (type == typeof(Arcsin))
                {
                    if (IsHyperbolic)
                        exp.InsertASinh();
                    else
                        exp.InsertASin();
                }
                else if (type == typeof(Arccos))
                {
                    if (IsHyperbolic)
                        exp.InsertACosh();
                    else
                        exp.InsertACos();
                }
                else if (type == typeof(Arctan))
                {
                    if (IsHyperbolic)
                        exp.InsertATanh();
                    else
                        exp.InsertATan();
                }
                else if (type == typeof(Arcsec))
                {
                    if (IsHyperbolic)
                        exp.InsertASech();
                    else
                        exp.InsertASec();
                }
                else if (type == typeof(Arccot))
                {
                    if (IsHyperbolic)
                        exp.InsertACoth();
                    else
                        exp.InsertACot();
                }
                else if (type == typeof(Arccsc))
                {
                    if (IsHyperbolic)
                        exp.InsertASch();
                    else
                        exp.InsertACsc();
                }
            }
        }

        public void InsertExpression(string name)
        {
            // The name var inserts nothing at all.
            if (name == "var")
                return;

            var currentExpression = InputExtensions.GetFocusedExpression();

            // A one-character name with a variable slot focused renames that slot, as for a sum
            // counter; a longer name falls through and, since a focused variable is not text, does
            // nothing.
            if (currentExpression is Variable && name?.Length == 1)
            {
                Variable variable = currentExpression as Variable;
                variable.Name = name;
                return;
            }

            // insert function or variable into current expression
            if (currentExpression is TextExpression expression)
            {
                // The switch below handles named functions and constants; after it the method
                // returns, so the single-letter variable branch further down runs only when AsText
                // gives null.
                var text = expression.AsText();
                if (text != null)
                {
                    switch (name)
                    {
                        // Trigonometric names honour IsHyperbolic as Insert<T> does; csc and acsc
                        // build their nodes and pass them to InsertUnary directly.
                        case "sin":
                            if (IsHyperbolic)
                                text.InsertSinh();
                            else
                                text.InsertSin();
                            break;
                        case "cos":
                            if (IsHyperbolic)
                                text.InsertCosh();
                            else
                                text.InsertCos();
                            break;
                        case "tan":
                            if (IsHyperbolic)
                                text.InsertTanh();
                            else
                                text.InsertTan();
                            break;
                        case "sec":
                            if (IsHyperbolic)
                                text.InsertSech();
                            else
                                text.InsertSec();
                            break;
                        case "csc":
                            if (IsHyperbolic)
                                text.InsertUnary(new Csch(new TextExpression()));
                            else
                                text.InsertUnary(new Csc(new TextExpression()));
                            break;
                        case "cot":
                            if (IsHyperbolic)
                                text.InsertCoth();
                            else
                                text.InsertCot();
                            break;
                        case "asin":
                            if (IsHyperbolic)
                                text.InsertASinh();
                            else
                                text.InsertASin();
                            break;
                        case "acos":
                            if (IsHyperbolic)
                                text.InsertACosh();
                            else
                                text.InsertACos();
                            break;
                        case "atan":
                            if (IsHyperbolic)
                                text.InsertATanh();
                            else
                                text.InsertATan();
                            break;
                        case "asec":
                            if (IsHyperbolic)
                                text.InsertASech();
                            else
                                text.InsertASec();
                            break;
                        case "acsc":
                            if (IsHyperbolic)
                                text.InsertUnary(new Arcsch(new TextExpression()));
                            else
                                text.InsertUnary(new Arccsc(new TextExpression()));
                            break;
                        case "acot":
                            if (IsHyperbolic)
                                text.InsertACoth();
                            else
                                text.InsertACot();
                            break;
                        // power leaves an empty exponent for the user to fill, while square fills
                        // it with 2.
                        case "power":
                            text.InsertExponent(string.Empty);
                            break;
                        // Builds e raised to an empty exponent and moves focus into that exponent,
                        // so typing continues there.
                        case "naturalbase":
                            {
                                TextExpression e = new TextExpression("e");
                                TextExpression x = new TextExpression();
                                text.InsertBinary(new Pow(e, x));
                                x.Focus();
                            }
                            break;
                        // Builds 1 over an empty denominator and moves focus into the denominator.
                        case "reciprocal":
                            {
                                TextExpression x = new TextExpression();
                                text.InsertBinary(new Div(new TextExpression("1"), x));
                                x.Focus();
                            }
                            break;
                        case "square":
                            text.InsertExponent("2");
                            break;
                        case "sum":
                            text.InsertSum(GetCounterVariable());
                            break;
                        case "product":
                            text.InsertProduct(GetCounterVariable());
                            break;
                        case "abs":
                            text.InsertAbs();
                            break;
                        case "lg":
                            text.InsertLg();
                            break;
                        case "ln":
                            text.InsertLn();
                            break;
                        case "lb":
                            text.InsertUnary(new Lb(new TextExpression()));
                            break;
                        case "mod":
                            text.InsertBinary(new Mod(
                                new TextExpression(),
                                new TextExpression()));
                            break;
                        case "nPr":
                            text.InsertBinary(new nPr(
                                new TextExpression(),
                                new TextExpression()));
                            break;
                        case "nCr":
                            text.InsertBinary(new nCr(
                                new TextExpression(),
                                new TextExpression()));
                            break;
                        case "rand":
                            text.InsertWithoutArguments(new Rand());
                            break;
                        // Inserts a zero-argument call named ans; Calculate registers a function
                        // of that name from AnsValue, so the call evaluates to the last successful
                        // result.
                        case "ans":
                            text.InsertWithoutArguments(new UserFunction("ans", 0));
                            break;
                        case "log":
                            text.InsertLog();
                            break;
                        case "sqrt":
                            text.InsertSqrt();
                            break;
                        case "root":
                            text.InsertRoot();
                            break;
                        case "min":
                            text.InsertMin();
                            break;
                        case "max":
                            text.InsertMax();
                            break;
                        case "avg":
                            text.InsertAvg();
                            break;
                        case "lcm":
                            text.InsertLCM();
                            break;
                        case "gcd":
                            text.InsertGCD();
                            break;
                        case "ceil":
                            text.InsertCeil();
                            break;
                        case "floor":
                            text.InsertFloor();
                            break;
                        case "round":
                            text.InsertRound();
                            break;
                        case "trans":
                            text.InsertTranspose();
                            break;
                        case "inv":
                            text.InsertInverse();
                            break;
                        case "det":
                            text.InsertDeterminant();
                            break;
                        case "div":
                            text.InsertDiv();
                            break;
                        case "integral":
                            text.InsertIntegral(this.GetIntegralVariable());
                            break;
                        case "derivative":
                            text.InsertDerivative(this.GetIntegralVariable());
                            break;
                        case "nderivative":
                            text.InsertNDerivative(this.GetIntegralVariable(), new TextExpression("2"));
                            break;
                        case "pi":
                            text.Insert('π');
                            break;
                        case "re":
                            text.InsertUnary(new Re(new TextExpression()));
                            break;
                        case "im":
                            text.InsertUnary(new Im(new TextExpression()));
                            break;
                        case "arg":
                            text.InsertUnary(new Phase(new TextExpression()));
                            break;
                        case "fract":
                            text.InsertUnary(new Fract(new TextExpression()));
                            break;
                        case "multicondition":
                            text.InsertMultiCondition(2);
                            break;
                        case "sign":
                            text.InsertUnary(new Sign(new TextExpression()));
                            break;
                        // An unknown name of one character is typed literally, with '=' stored as
                        // '≡'; longer unknown names insert nothing. Example: 'q' inserts q, while
                        // 'foo' is ignored.
                        default:
                            if (name.Length == 1)
                            {
                                if (name == "=")
                                    text.Insert('≡');
                                else
                                    text.Insert(name[0]);
                            }
                            break;
                    }
                    return;
                }

                // Only a letter that InputHelper.IsVariable accepts renames a focused variable
                // slot; the cursor then goes after the letter, and inside a sum or product it also
                // steps right out of the counter slot.
                if (name.Length == 1)
                {
                    char letter = name[0];
                    if (expression.IsVariable() && InputHelper.IsVariable(letter))
                    {
                        ((Variable)(object)expression).Name = letter.ToString();
                        expression.SetCursorIndex(1);
                        if (expression.Parent.IsSum() || expression.Parent.IsProduct())
                            InputExtensions.CursorRight();
                    }
                }
            }
        }

        public void CursorLeft()
        {
            InputExtensions.CursorLeft();
        }

        public void CursorRight()
        {
            InputExtensions.CursorRight();
        }

        public void BeginDelete()
        {
            // Deletes once immediately, then after a 500 ms hold repeats the delete every 150 ms
            // until ReleaseDelete. Example: held for one second, deletes happen at 0 ms and then
            // at about 650, 800 and 950 ms.
            this.FeedbackService?.SelectionChanged();
            Delete();
            int interval = 500;
            int intervalSteps = 150;

            // A start delay still pending from an earlier press is cancelled, so its continuation
            // cannot start the repeat.
            this.deleteTokenSource?.Cancel();
            this.deleteTokenSource = new CancellationTokenSource();

            // System.Timers.Timer raises Elapsed on a thread-pool thread, so the repeated Delete
            // calls are posted back to this thread, which owns the expression tree.
            var context = SynchronizationContext.Current;
            // A new timer is created for each press; System.Timers.Timer repeats by default, so it
            // keeps firing until it is stopped.
            this.deleteTimer = new Timer(intervalSteps);
            this.deleteTimer.Elapsed += (sender, e) =>
            {
                context.Post(_ => Delete(), null);
            };

            // ContinueWith without options also runs after cancellation, so the IsCanceled check
            // is what keeps a short tap from starting the repeat.
            Task task = Task.Delay(interval, this.deleteTokenSource.Token);
            task.ContinueWith((t) =>
            {
                if (!t.IsCanceled)
                {
                    // The field is read when the delay ends; after ReleaseDelete it is null and ?.
                    // skips the start.
                    this.deleteTimer?.Start();
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        public void ReleaseDelete()
        {
            // Cancelling first stops a repeat that has not started yet, stopping the timer ends
            // one that has, and clearing the field makes a late continuation do nothing.
            this.deleteTokenSource?.Cancel();

            this.deleteTimer?.Stop();
            this.deleteTimer = null;
        }

        public void BeginCursorLeft()
        {
            // Same press-and-hold scheme as BeginDelete for moving the cursor left: one move now,
            // then repeats posted to the captured context after the delay.
            this.FeedbackService?.SelectionChanged();
            CursorLeft();
            int interval = 500;
            int intervalSteps = 150;

            this.cursorLeftTokenSource?.Cancel();
            this.cursorLeftTokenSource = new CancellationTokenSource();

            var context = SynchronizationContext.Current;
            this.cursorLeftTimer = new Timer(intervalSteps);
            this.cursorLeftTimer.Elapsed += (sender, e) =>
            {
                context.Post(_ => CursorLeft(), null);
            };

            Task task = Task.Delay(interval, this.cursorLeftTokenSource.Token);
            task.ContinueWith((t) =>
            {
                if (!t.IsCanceled)
                {
                    this.cursorLeftTimer?.Start();
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        public void ReleaseCursorLeft()
        {
            this.cursorLeftTokenSource?.Cancel();

            this.cursorLeftTimer?.Stop();
            this.cursorLeftTimer = null;
        }

        public void BeginCursorRight()
        {
            // Same press-and-hold scheme as BeginDelete for moving the cursor right.
            this.FeedbackService?.SelectionChanged();

            CursorRight();
            int interval = 500;
            int intervalSteps = 150;

            this.cursorRightTokenSource?.Cancel();
            this.cursorRightTokenSource = new CancellationTokenSource();

            var context = SynchronizationContext.Current;
            this.cursorRightTimer = new Timer(intervalSteps);
            this.cursorRightTimer.Elapsed += (sender, e) =>
            {
                context.Post(_ => CursorRight(), null);
            };

            Task task = Task.Delay(interval, this.cursorRightTokenSource.Token);
            task.ContinueWith((t) =>
            {
                if (!t.IsCanceled)
                {
                    this.cursorRightTimer?.Start();
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        public void ReleaseCursorRight()
        {
            this.cursorRightTokenSource?.Cancel();

            this.cursorRightTimer?.Stop();
            this.cursorRightTimer = null;
        }

        public void Clear()
        {
            // Unlike UpdateSelectedExpression, this requires Graph3DGame.Current to be set. The
            // current slot and the container's tree are emptied and reset, the tree takes focus
            // and the container's scroll offset goes back to its start.
            CurrentExpression?.Clear();
            Graph3DGame.Current.ExpressionContainer?.Expression.Clear();
            Graph3DGame.Current.ExpressionContainer?.Expression.Reset();
            Graph3DGame.Current.ExpressionContainer?.Expression.Focus();
            Graph3DGame.Current.ExpressionContainer?.ResetScrollOffset();

            // All three slots are cleared as well, since the current one covers only one of them.
            this.ExpressionF.Clear();
            this.ExpressionF.Reset();

            this.ExpressionG.Clear();
            this.ExpressionG.Reset();

            this.ExpressionH.Clear();
            this.ExpressionH.Reset();

            // Setting null runs the ResultValue setter, which resets the result flags and hides
            // the result text.
            this.ResultValue = null;
        }

        public void Delete()
        {
            // Backspace on the focused node: in text it removes at the cursor, and in a variable
            // slot it works in two presses as described below; any other node ignores it.
            IExpression exp = InputExtensions.GetFocusedExpression();
            TextExpression text = InputExtensions.AsText(exp);
            if (text != null)
            {
                text.Remove(false);
            }
            else if (InputExtensions.IsVariable(exp))
            {
                // The first press empties a named variable and moves its cursor to 0; the next
                // press, with the cursor already at 0, acts on the construct that owns the slot.
                if (InputExtensions.GetCursorIndex(exp) > 0)
                {
                    ((Variable)exp).Name = string.Empty;
                    InputExtensions.SetCursorIndex(exp, 0);
                }
                else if (exp.Parent.IsSum() || exp.Parent.IsProduct() || exp.Parent.IsDerivative())
                {
                    // For a sum, product or derivative the text that holds the construct removes
                    // it as a whole, when that grandparent is text.
                    TextExpression textExp = exp.Parent.Parent.AsText();
                    if (textExp != null)
                        textExp.RemoveCurrentExpression();
                }
                else if (exp.Parent.IsIntegral())
                {
                    // For an integral the variable slot is not removed; focus moves into the
                    // integral's body instead.
                    InputExtensions.Focus(((DefiniteIntegral)exp.Parent).Body);
                }
            }
        }

        public void HideExpression()
        {
            Graph3DGame.Current.HideExpression();
        }

        public void ShowExpression()
        {
            Graph3DGame.Current.ShowExpression();
        }

        #endregion

        #region Helper functions
        protected Variable GetCounterVariable()
        {
            // Picks the first letter of CounterVariables that appears nowhere in the container's
            // tree, falling back to n when all eight are taken; it requires the game and its
            // container to exist.
            Variable variable = null;
            List<char> vars = CounterVariables.ToList();

            if (Graph3DGame.Current.ExpressionContainer.Expression != null)
            {
                var children = GetChildren(Graph3DGame.Current.ExpressionContainer.Expression);
                foreach (var item in children)
                {
                    // Stops walking early once every candidate letter has been ruled out.
                    if (vars.Count == 0)
                        break;

                    // Variable slots rule out the first character of their name, and text nodes
                    // rule out every candidate letter found anywhere in their text. Example: for a
                    // tree holding only a sum with counter k and the text 2l, k and l go, so m is
                    // returned.
                    if (item.IsVariable())
                    {
                        // Delete can leave a name empty; such a slot takes no letter.
                        if (item.AsVariable().Name.Length > 0)
                            vars.Remove(item.AsVariable().Name[0]);
                    }
                    else if (item.IsText())
                    {
                        TextExpression text = item.AsText();
                        if(text.Text != null && text.Text.Length > 0)
                        {
                            // Iterates over a copy because matching letters are removed from vars
                            // inside the loop.
                            foreach (char c in vars.ToArray())
                            {
                                if (text.Text.Contains(c))
                                    vars.Remove(c);
                            }
                        }
                    }
                }
            }

            if (vars.Count > 0)
            {
                variable = new Variable(vars.First().ToString());
            }
            else
            {
                variable = new Variable("n");
            }

            return variable;
        }

        protected Variable GetIntegralVariable()
        {
            // Same search as GetCounterVariable over IntegralVariables, with x as the fallback.
            // Example: text holding x+y rules out x and y, so z is chosen.
            Variable variable = null;
            List<char> vars = IntegralVariables.ToList();

            if (Graph3DGame.Current.ExpressionContainer.Expression != null)
            {
                var children = GetChildren(Graph3DGame.Current.ExpressionContainer.Expression);
                foreach (var item in children)
                {
                    if (vars.Count == 0)
                        break;

                    if (item.IsVariable())
                    {
                        if (item.AsVariable().Name.Length > 0)
                            vars.Remove(item.AsVariable().Name[0]);
                    }
                    else if (item.IsText())
                    {
                        TextExpression text = item.AsText();
                        if (text.Text != null && text.Text.Length > 0)
                        {
                            foreach (char c in vars.ToArray())
                            {
                                if (text.Text.Contains(c))
                                    vars.Remove(c);
                            }
                        }
                    }
                }
            }

            if (vars.Count > 0)
            {
                variable = new Variable(vars.First().ToString());
            }
            else
            {
                variable = new Variable("x");
            }

            return variable;
        }

        private static IEnumerable<IExpression> GetChildren(IExpression exp)
        {
            // Returns the node and every descendant in pre-order, the parent before its children
            // and a left operand before a right one; null children are skipped.
            List<IExpression> results = new List<IExpression>();
            results.Add(exp);

            // Only these four kinds of node are descended into; any other node appears alone in
            // the list.
            if (exp is UnaryExpression)
            {
                var unary = exp.AsUnary();
                if (unary.Argument != null)
                    results.AddRange(GetChildren(unary.Argument));
            }
            else if (exp is BinaryExpression)
            {
                var binary = exp.AsBinary();
                var left = binary.Left;
                var right = binary.Right;

                if (left != null)
                    results.AddRange(GetChildren(left));

                if (right != null)
                    results.AddRange(GetChildren(right));
            }
            else if (exp is DifferentParametersExpression)
            {
                var different = exp.AsDifferentParameters();
                if (different.Arguments != null && different.Arguments.Length > 0)
                {
                    foreach (var item in different.Arguments)
                    {
                        if (item != null)
                            results.AddRange(GetChildren(item));
                    }
                }
            }
            else if (exp is TextExpression)
            {
                var text = exp.AsText();
                // Text nodes keep embedded constructs in InnerExpressions, and only the Value of
                // each entry is walked.
                if (text.InnerExpressions != null)
                {
                    foreach (var item in text.InnerExpressions)
                    {
                        if (item.Value != null)
                            results.AddRange(GetChildren(item.Value));
                    }
                }
            }

            return results;
        }

        public bool Validate(out IExpression expF, out IExpression expG, out IExpression expH, CalculatorMode mode)
        {
            // The out values are set only when the whole check passes, so callers see three nulls
            // on failure.
            expF = null;
            expG = null;
            expH = null;

            IExpression expFC = null;
            IExpression expGC = null;
            IExpression expHC = null;

            // A non-empty slot that fails to parse fails the whole check, even when the mode does
            // not use that slot.
            bool valid = true;
            if (!this.IsEmpty(this.ExpressionF))
            {
                if (!this.ValidateExpression(this.ExpressionF.ToString(), out expFC))
                    valid = false;
            }
            if (!this.IsEmpty(this.ExpressionG))
            {
                if (!this.ValidateExpression(this.ExpressionG.ToString(), out expGC))
                    valid = false;
            }
            if (!this.IsEmpty(this.ExpressionH))
            {
                if (!this.ValidateExpression(this.ExpressionH.ToString(), out expHC))
                    valid = false;
            }

            // Calculator needs F, the 2D parametric and vector modes need F and G, the 3D ones
            // need all three, and any other mode needs at least one. Example: Param2D with F and G
            // parsed and H empty passes, with expH null.
            if (valid)
            {
                // check empty
                if (mode == CalculatorMode.Calculator)
                    valid &= expFC != null;
                else if (mode == CalculatorMode.Param2D || mode == CalculatorMode.Vector2D)
                    valid &= expFC != null && expGC != null;
                else if (mode == CalculatorMode.Param3D || mode == CalculatorMode.Vector3D)
                    valid &= expFC != null && expGC != null && expHC != null;
                else
                    valid &= expFC != null || expGC != null || expHC != null;

                // Only now are the parsed trees copied to the outs.
                if (valid)
                {
                    expF = expFC;
                    expG = expGC;
                    expH = expHC;
                }
            }

            return valid;
        }

        /// <summary>
        /// Calculates the range of the Theta axis at the given index
        /// </summary>
        /// <param name="index">THe index of the function</param>
        /// <param name="fnType">The function type</param>
        /// <returns></returns>
        private Range CalculateThetaRangeForIndex(int index, FunctionType fnType)
        {
            // Theta takes the U range of that slot from the shared range view model, keeping its
            // bounds but rebuilt with the new plot's function type.
            Range rangeU = ViewModelLocator.SharedLocator.Range.GetRangeUForIndex(index);
            return new Range(rangeU.From, rangeU.To, fnType);
        }

        /// <summary>
        /// Calculates the range of the Phi axis at the given index
        /// </summary>
        /// <param name="index">THe index of the function</param>
        /// <param name="fnType">The function type</param>
        /// <returns></returns>
        private Range CalculatePhiRangeForIndex(int index, FunctionType fnType)
        {
            // Phi takes the V range of that slot in the same way.
            Range rangeV = ViewModelLocator.SharedLocator.Range.GetRangeVForIndex(index);
            return new Range(rangeV.From, rangeV.To, fnType);
        }

        public void Save(IExpression expF, IExpression expG, IExpression expH, CalculatorMode mode)
        {
            // The old functions are cleared before the new ones are built, so nothing stays
            // current while they are replaced.
            Graph3DGame.Current.ResetTime();
            Graph3DGame.Current.CurrentFunctionF = null;
            Graph3DGame.Current.CurrentFunctionG = null;
            Graph3DGame.Current.CurrentFunctionH = null;

            Function functionF = null;
            Function functionG = null;
            Function functionH = null;

            this.Mode = mode;

            // The cast goes by numeric value, so each CalculatorMode used here must share its
            // number with the matching FunctionType; Load casts back the same way.
            var fnType = (FunctionType)mode; // The function type from the calculator mode

            // Apply the ranges to the function
            switch (fnType)
            {
                // Only polar and spherical plots carry ranges, and slot i takes the theta and phi
                // ranges stored at index i.
                case FunctionType.Polar:
                case FunctionType.Sphere:

                    functionF = expF != null ? new Function(expF, Measurement, fnType)
                    {
                        RangeTheta = CalculateThetaRangeForIndex(0, fnType),
                        RangePhi = CalculatePhiRangeForIndex(0, fnType)
                    } : null;
                    functionG = expG != null ? new Function(expG, Measurement, fnType)
                    {
                        RangeTheta = CalculateThetaRangeForIndex(1, fnType),
                        RangePhi = CalculatePhiRangeForIndex(1, fnType)
                    } : null;
                    functionH = expH != null ? new Function(expH, Measurement, fnType)
                    {
                        RangeTheta = CalculateThetaRangeForIndex(2, fnType),
                        RangePhi = CalculatePhiRangeForIndex(2, fnType)
                    } : null;
                    break;
                case FunctionType.FuncFX:
                case FunctionType.FuncFXY:
                case FunctionType.Implicit2D:
                case FunctionType.Implicit3D:
                case FunctionType.Contour2D:
                    functionF = expF != null ? new Function(expF, Measurement, fnType) : null;
                    functionG = expG != null ? new Function(expG, Measurement, fnType) : null;
                    functionH = expH != null ? new Function(expH, Measurement, fnType) : null;
                    break;
                // Parametric forms combine all three expressions into one function in the F slot;
                // G and H stay null.
                case FunctionType.Param2D:
                case FunctionType.FuncUV:
                    functionF = expF != null ? new Function(expF, expG, expH, Measurement, fnType) : null;
                    break;
                // Vector fields are built by factory methods from two or three component
                // expressions, also placed in F only.
                case FunctionType.Vector2D:
                    functionF = Function.CreateVector2D(expF, expG, measurement);
                    break;
                case FunctionType.Vector3D:
                    functionF = Function.CreateVector3D(expF, expG, expH, measurement);
                    break;
            }

            // The game is paused, and when automatic Z range is on the range is computed from the
            // new functions before they become current; then the main view model rescales for the
            // new mode and recenters.
            Graph3DGame.Current.Pause();
            if (Graph3DGame.Current.AutoZRange)
            {
                Graph3DGame.Current.RangeZ = Graph3DGame.Current.GetAutoRange(functionF, functionG, functionH);
            }
            Graph3DGame.Current.CurrentFunctionF = functionF;
            Graph3DGame.Current.CurrentFunctionG = functionG;
            Graph3DGame.Current.CurrentFunctionH = functionH;
            ViewModelLocator.SharedLocator.Main.UpdateScale(Mode);
            ViewModelLocator.SharedLocator.Main.CenterPosition();
            ViewModelLocator.SharedLocator.Main.RaisePropertyChanged("IsTimeable");
            ViewModelLocator.SharedLocator.Main.RaisePropertyChanged("IsDarkMode");
            // Time restarts at 0, and the messenger notifications go out only after every function
            // and setting is in place.
            ViewModelLocator.SharedLocator.Main.TimeValue = 0;
            Messenger.Default.Send<string>("IsDarkModeChanged");
            Messenger.Default.Send<string>("CurrentFunctionChanged");
        }

        public bool IsEmpty(IExpression exp)
        {
            // Whitespace-only text counts as empty, so Validate skips such a slot.
            return exp == null || string.IsNullOrWhiteSpace(exp.ToString());
        }

        private bool ValidateExpression(string expression, out IExpression exp)
        {
            // Parse errors are written to the console and reported as false with exp null; a
            // parser result of null also gives false.
            try
            {
                Parser parser = new Parser();
                exp = parser.Parse(expression);
                return exp != null;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
            exp = null;
            return false;
        }
        
        /// <summary>
        /// Determines if the function has multiple results. (like a solve function with more than one result)
        /// </summary>
        /// <returns></returns>
        public bool HasMultipleResults()
        {
            // Only ExpressionF is inspected. The result is true when its top node is a Solve, when
            // any n-th derivative still evaluates to an expression containing a variable, or when
            // x or y is used other than as a counter; blank or unparsable text gives false.
            var expressionText = ExpressionF?.ToString();

            if (!String.IsNullOrWhiteSpace(expressionText))
            {
                Variable varX = new Variable("x");
                Variable varY = new Variable("y");

                Parser parser = new Parser();

                IExpression expression = null;
                // A parse error is swallowed and leaves expression null, which skips the checks
                // below and returns false.
                try
                {
                    expression = parser.Parse(expressionText);
                    // detect solve
                    if(expression is xFunc.Maths.Expressions.Solve)
                    {
                        return true;
                    }
                }
                catch
                {}

                if (expression != null)
                {
                    // Exceptions from evaluating an n-th derivative are not caught here and reach
                    // the caller.
                    var diffFuncs = GetChildrenOf<NDerivative>(expression);
                    foreach (var item in diffFuncs)
                    {
                        if (IsVariableInExpressionResult(item))
                            return true;
                    }

                    // && binds tighter than ||, so this reads as (uses x and x is not a counter)
                    // or (uses y and y is not a counter). Example: x^2 gives true, while 2+3 gives
                    // false.
                    return Parser.HasVar(expression, varX) && !IsCounterVariable(expression, varX) ||
                        Parser.HasVar(expression, varY) && !IsCounterVariable(expression, varY);
                }
            }
            return false;
        }

        private bool IsVariableInExpressionResult(IExpression exp)
        {
            // Null input throws ArgumentNullException.
            if (exp == null)
                throw new ArgumentNullException();

            // Evaluates the node in radians with each distinct variable name added to the
            // parameters, then reports whether the result is still an expression that contains a
            // variable; a numeric result gives false.
            bool contains = false;
            var variables = GetChildrenOf<Variable>(exp).Distinct();
            var parameters = new ExpressionParameters(AngleMeasurement.Rad);
            foreach (var item in variables)
            {
                parameters.Variables.Add((string)item);
            }
            var result = exp.Execute(parameters);
            if (result is IExpression expResult)
                contains = expResult.Contains<Variable>();
            return contains;
        }

        /// <summary>
        /// Filters the pre-order list from GetChildren by type, so exp itself is included when it
        /// matches.
        /// </summary>
        public IEnumerable<T> GetChildrenOf<T>(IExpression exp)
            where T : IExpression
        {
            return GetChildren(exp).OfType<T>();
        }

        /// <summary>
        /// Determine of the current expression is a counter variable of a counter expression.
        /// </summary>
        /// <param name="exp"></param>
        /// <returns></returns>
        private bool IsCounterVariable(IExpression exp)
        {
            // True when exp is the variable slot of its parent sum, product, integral or
            // derivative; a variable anywhere else, or one without a parent, gives false.
            if (exp is Variable && exp.Parent != null)
            {
                if (exp.Parent.IsSum())
                    return ((Sum)exp.Parent).Variable == exp;
                else if (exp.Parent.IsProduct())
                    return ((Product)exp.Parent).Variable == exp;
                else if (exp.Parent.IsIntegral())
                    return ((DefiniteIntegral)exp.Parent).Variable == exp;
                else if (exp.Parent.IsDerivative())
                    return ((Derivative)exp.Parent).Variable == exp;
            }
            return false;
        }

        private bool IsCounterVariable(IExpression exp, Variable variable)
        {
            // Depth-first search for the given variable in a counter slot, through binary and
            // unary operands and the arguments of multi-argument nodes.
            if (IsCounterVariable(exp) && exp.Equals(variable))
                return true;

            if (exp.IsBinary())
            {
                BinaryExpression binExpression = exp.AsBinary();
                return IsCounterVariable(binExpression.Left, variable) || IsCounterVariable(binExpression.Right, variable);
            }
            else if (exp.IsUnary())
            {
                UnaryExpression unaryExpression = exp.AsUnary();
                return IsCounterVariable(unaryExpression.Argument, variable);
            }
            else if (exp.HasDifferentParameters())
            {
                // A Derivative subtree ends the search with false, so its arguments are not
                // examined.
                if (exp is Derivative)
                {
                    return false;
                }

                DifferentParametersExpression paramsExp = (DifferentParametersExpression)exp;
                foreach (IExpression arg in paramsExp.Arguments)
                {
                    if (IsCounterVariable(arg, variable))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Calculate solutions of a Function
        /// </summary>
        /// <returns></returns>
        public Task<double[]> SolveAsync()
        {
            // The text is read here, on the caller's thread, as GetSolveVariable reads it.
            string expression = ExpressionF?.ToString();
            // Runs on the thread pool: parses with Processor, evaluates with fourteen variable
            // names set to 0 and casts the result to double[]. A parse error or a result that is
            // not a double array faults the returned task.
            return Task.Run(() =>
            {
                Processor processor = new Processor();
                var expTemp = processor.Parse(expression);

                ExpressionParameters expressionParameters = new ExpressionParameters(this.Measurement);
                expressionParameters.Variables["x"] = 0;
                expressionParameters.Variables["y"] = 0;
                expressionParameters.Variables["z"] = 0;
                expressionParameters.Variables["n"] = 0;
                expressionParameters.Variables["t"] = 0;
                expressionParameters.Variables["u"] = 0;
                expressionParameters.Variables["v"] = 0;
                expressionParameters.Variables["k"] = 0;
                expressionParameters.Variables["j"] = 0;
                expressionParameters.Variables["a"] = 0;
                expressionParameters.Variables["b"] = 0;
                expressionParameters.Variables["d"] = 0;
                expressionParameters.Variables["φ"] = 0;
                expressionParameters.Variables["θ"] = 0;

                var result = expTemp.Execute(expressionParameters);
                return (double[])result;
            });
        }

        public string GetSolveVariable()
        {
            // Gives the name of the solve variable when ExpressionF parses to a Solve that has
            // one; any other result or any exception gives x.
            try
            {
                string expression = ExpressionF?.ToString();

                Processor processor = new Processor();
                var expTemp = processor.Parse(expression);
                if (expTemp is Solve solve && solve.Variable != null)
                {
                    return solve.Variable.ToString();
                }
            }
            catch
            {
                // Supressed
            }
            return "x";
        }

        protected Type GetResultType(string equation)
        {
            // Predicts the CLR type of the result by evaluating with fourteen variable names set
            // to 0; blank text or any exception gives null.
            string result = equation?.ToString();

            if (!String.IsNullOrWhiteSpace(result))
            {
                Parser parser = new Parser();

                IExpression expression = null;
                try
                {
                    ExpressionParameters expressionParameters = new ExpressionParameters();
                    expressionParameters.Variables["x"] = 0;
                    expressionParameters.Variables["y"] = 0;
                    expressionParameters.Variables["z"] = 0;
                    expressionParameters.Variables["n"] = 0;
                    expressionParameters.Variables["t"] = 0;
                    expressionParameters.Variables["u"] = 0;
                    expressionParameters.Variables["v"] = 0;
                    expressionParameters.Variables["k"] = 0;
                    expressionParameters.Variables["j"] = 0;
                    expressionParameters.Variables["a"] = 0;
                    expressionParameters.Variables["b"] = 0;
                    expressionParameters.Variables["d"] = 0;
                    expressionParameters.Variables["φ"] = 0;
                    expressionParameters.Variables["θ"] = 0;

                    expression = parser.Parse(result);
                    // A solve at the top is taken to produce an array of roots without evaluating
                    // it.
                    if(expression is xFunc.Maths.Expressions.Solve)
                    {
                        return typeof(double[]);
                    }
                    else if(expression is Equal equal)
                    {
                        // For an equation the type of the left side's result is returned; both
                        // sides are still evaluated first, so an error on either side, or a null
                        // left side, gives null.
                        Type leftType = equal.Left?.Execute(expressionParameters).GetType();
                        Type rightType = equal.Right?.Execute(expressionParameters).GetType();
                        if(leftType == typeof(Complex) || rightType == typeof(Complex))
                        {
                            return leftType;
                        }
                        return leftType;
                    }
                    else
                    {
                        // An expression result is executed once more, so a value that evaluates to
                        // another expression reports the type of that second result.
                        var exp = expression?.Execute(expressionParameters);
                        if (exp is IExpression)
                        {
                            exp = ((IExpression)exp).Execute(expressionParameters);
                        }
                        return exp?.GetType();
                    }
                }
                catch
                {}
            }
            return null;
        }

        public Type GetResultType()
        {
            // Uses the first of F, G and H whose text is neither null nor empty. Example: F empty
            // and G holding x+1 evaluates G; a whitespace-only F is still chosen and then gives
            // null.
            string result = this.ExpressionF?.ToString();
            if(string.IsNullOrEmpty(result))
            {
                result = this.ExpressionG?.ToString();
                if (string.IsNullOrEmpty(result))
                {
                    result = this.ExpressionH?.ToString();
                }
            }
            return this.GetResultType(result);
        }

        public ResultViewModel CreateResultViewModel()
        {
            // Builds a ResultViewModel from the parsed ExpressionF with the current unit; blank
            // text or a parse error gives null, with the error written to the console.
            var result = this.ExpressionF?.ToString();
            if (!String.IsNullOrWhiteSpace(result))
            {
                Parser parser = new Parser();

                try
                {
                    return new ResultViewModel(parser.Parse(result), this.Measurement);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            }
            return null;
        }

        #region Calculation
        private object Calculate(IExpression exp, AngleMeasurement measurement)
        {
            // A parse error is not caught in this method and propagates to the caller, while an
            // evaluation error is logged and gives null; blank text also gives null.
            string expression = exp?.ToString();

            if (!String.IsNullOrWhiteSpace(expression))
            {
                Parser parser = new Parser();
                var parsed = parser.Parse(expression);
                if (parsed != null)
                {
                    try
                    {
                        ParameterCollection parameters = new ParameterCollection();
                        FunctionCollection functions = new FunctionCollection();

                        // insert ans expression
                        if(AnsValue != null)
                        {
                            // The previous result is stored as an object, so its text form is
                            // parsed again here. For a number, that text is written with the
                            // invariant culture, as for display, whatever the device locale.
                            string ansString = Convert.ToString(AnsValue, CultureInfo.InvariantCulture);
                            try
                            {
                                var processor = new Processor();
                                var ansExpression = processor.Parse(ansString);
                                // Registers ans as a zero-argument function whose body is the last
                                // result, matching the call that InsertExpression inserts; if the
                                // stored text does not parse, evaluation goes ahead without ans.
                                functions.Add(new UserFunction("ans", 0), ansExpression);
                            }
                            catch
                            {

                            }
                        }

                        // Only the unit, an empty parameter collection and the ans function are
                        // passed, so no variable gets a value from this call.
                        return parsed.Execute(new ExpressionParameters(measurement, parameters, functions));
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                    }
                }
            }
            return null;
        }
        #endregion

        /// <summary>
        /// Gets the short name of the given mode.
        /// </summary>
        /// <param name="mode"></param>
        /// <returns></returns>
        public string GetShortModeName(CalculatorMode mode)
        {
            // Most names come from AppResources with the function signature appended, the two
            // plain graphs use fixed text, and an unlisted mode falls back to its enum name.
            switch (mode)
            {
                case CalculatorMode.Calculator:
                    return Graph3D.Resources.AppResources.Calculator;
                case CalculatorMode.Cart2D:
                    return "Graph f(x)";
                case CalculatorMode.Cart3D:
                    return "Graph f(x,y)";
                case CalculatorMode.Param2D:
                    return Graph3D.Resources.AppResources.Parametrical + " xy(u)";
                case CalculatorMode.Param3D:
                    return Graph3D.Resources.AppResources.Parametrical + " xyz(u,v)";
                case CalculatorMode.Polar:
                    return Graph3D.Resources.AppResources.PolarGraph + " r(θ)";
                case CalculatorMode.Sphere:
                    return Graph3D.Resources.AppResources.SphericalGraph + " r(θ,φ)";
                case CalculatorMode.Vector2D:
                    return Graph3D.Resources.AppResources.Vectorfield + " F ⃗ (x,y)";
                case CalculatorMode.Vector3D:
                    return Graph3D.Resources.AppResources.Vectorfield + " F ⃗ (x,y,z)";
                case CalculatorMode.Implicit2D:
                    return Graph3D.Resources.AppResources.ImplicitGraph + " F(x,y)";
                case CalculatorMode.Implicit3D:
                    return Graph3D.Resources.AppResources.ImplicitGraph + " F(x,y,z)";
                case CalculatorMode.Contour2D:
                    return Graph3D.Resources.AppResources.ContourGraph + " f(x,y)";
            }
            return mode.ToString();
        }

        public void Simplify()
        {
            // Parses the current slot, simplifies a clone and replaces the slot through the
            // CurrentExpression setter, which also refocuses; on any error the slot is left as it
            // was.
            try
            {
                Parser parser = new Parser();
                var exp = parser.Parse(this.CurrentExpression.ToString());

                Processor processor = new Processor();
                var result = processor.Simplify(exp.Clone());
                TextExpression text = result.ToTextExpression();
                this.CurrentExpression = text;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        public IExpression Simplify(IExpression expression)
        {
            // Round-trips through text and returns the simplified tree as a text expression, or
            // the input itself on any error.
            try
            {
                Parser parser = new Parser();
                string expText = expression.ToString();
                var exp = parser.Parse(expText);

                Processor processor = new Processor();
                var result = processor.Simplify(exp);
                return result.ToTextExpression();
            }
            catch
            {
                // ignored
            }
            return expression;
        }

        private IExpression CalculateComponents(IExpression expression)
        {
            // Returns the evaluated components as a text expression; a result that is not an
            // expression, or any error, returns the input unchanged.
            try
            {
                Parser parser = new Parser();
                string expText = expression.ToString();
                // The text gets a trailing *1, so Execute runs on a product of the value and 1
                // rather than on the bare literal. Example: a vector text V is parsed as V*1.
                var exp = parser.Parse(expText + "*1");

                Processor processor = new Processor();

                object r = exp.Execute();
                if (r is IExpression)
                {
                    return ((IExpression)r).ToTextExpression();
                }
            }
            catch
            {
                // ignored
            }
            return expression;
        }

        public bool Derive(string variable)
        {
            // Parses the current slot, simplifies a clone, differentiates by the named variable
            // and simplifies again before replacing the slot; true only when the slot was
            // replaced, and any error leaves it unchanged and gives false.
            bool isSucceeded = false;
            try
            {
                Parser parser = new Parser();

                Processor processor = new Processor();

                Simplifier simplifier = new Simplifier();

                var exp = parser.Parse(this.CurrentExpression.ToString());

                exp = exp.Clone().Analyze(simplifier);

                var result = processor.Differentiate(exp, new Variable(variable));

                var resultSimplified = result.Analyze(simplifier);

                TextExpression text = resultSimplified.ToTextExpression();
                if (text != null)
                {
                    this.CurrentExpression = text;
                    isSucceeded = true;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
            return isSucceeded;
        }
        #endregion

        public void RaiseDismissedEvent()
        {
            // Invokes Dismissed with empty arguments when it has subscribers.
            if (Dismissed != null)
            {
                Dismissed(this, EventArgs.Empty);
            }
        }

        private void CreateTextExpression(Graph3D.Function function, out TextExpression x, out TextExpression y, out TextExpression z)
        {
            // Turns a plotted function back into editor text: single-expression types fill only z,
            // the 2D parametric and vector types fill x and y, and the remaining two fill all
            // three; a null function or an unlisted type leaves all three null.
            x = null;
            y = null;
            z = null;
            if (function != null)
            {
                switch (function.FnType)
                {
                    case FunctionType.FuncFX:
                    case FunctionType.FuncFXY:
                    case FunctionType.Polar:
                    case FunctionType.Sphere:
                    case FunctionType.Implicit2D:
                    case FunctionType.Implicit3D:
                    case FunctionType.Contour2D:
                        z = new TextExpression(function.GetZExpression());
                        break;
                    case FunctionType.Param2D:
                    case FunctionType.Vector2D:
                        x = new TextExpression(function.GetXExpression());
                        y = new TextExpression(function.GetYExpression());
                        break;
                    case FunctionType.FuncUV:
                    case FunctionType.Vector3D:
                        x = new TextExpression(function.GetXExpression());
                        y = new TextExpression(function.GetYExpression());
                        z = new TextExpression(function.GetZExpression());
                        break;
                }
            }
        }

        public void Load()
        {
            // Reverses Save: the mode comes from the plotted functions and their expressions go
            // back into the three slots.
            var ef = Graph3DGame.Current.CurrentFunctionF;
            var eg = Graph3DGame.Current.CurrentFunctionG;
            var eh = Graph3DGame.Current.CurrentFunctionH;
            // At least one of the three current functions must be set, since the mode is read from
            // the first non-null one.
            this.Mode = (CalculatorMode)(ef ?? eg ?? eh).FnType;

            // Multi-part functions live entirely in the F slot, so their x, y and z parts fill the
            // three editor slots, with empty text for a missing part.
            if(ef?.FnType == FunctionType.FuncUV || ef?.FnType == FunctionType.Param2D || ef?.FnType == FunctionType.Vector2D || ef?.FnType == FunctionType.Vector3D)
            {
                TextExpression x, y, z;
                this.CreateTextExpression(ef?.Copy(), out x, out y, out z);
                // These assignments go to the Function view model from the locator rather than
                // through this.
                ViewModelLocator.SharedLocator.Function.ExpressionF = x ?? new TextExpression();
                ViewModelLocator.SharedLocator.Function.ExpressionG = y ?? new TextExpression();
                ViewModelLocator.SharedLocator.Function.ExpressionH = z ?? new TextExpression();
            }
            else
            {
                TextExpression x, y, z;
                x = null;
                y = null;
                z = null;
                // For single-expression types each slot's theta and phi ranges are restored to the
                // range view model, using the default polar range for an empty slot, before the
                // expressions are placed.
                ViewModelLocator.SharedLocator.Range.SetRangeF(
                    ef?.RangeTheta ?? Range.DefaultPolar, ef?.RangePhi ?? Range.DefaultPolar);
                ViewModelLocator.SharedLocator.Range.SetRangeG(
                    eg?.RangeTheta ?? Range.DefaultPolar, eg?.RangePhi ?? Range.DefaultPolar);
                ViewModelLocator.SharedLocator.Range.SetRangeH(
                    eh?.RangeTheta ?? Range.DefaultPolar, eh?.RangePhi ?? Range.DefaultPolar);
                ViewModelLocator.SharedLocator.Range.RangesChanged();
                // Only the z part is filled for these types, so each slot takes its own function's
                // expression and an empty slot gets empty text.
                this.CreateTextExpression(ef?.Copy(), out x, out y, out z);
                this.ExpressionF = z ?? new TextExpression();
                z = null;
                this.CreateTextExpression(eg?.Copy(), out x, out y, out z);
                this.ExpressionG = z ?? new TextExpression();
                z = null;
                this.CreateTextExpression(eh?.Copy(), out x, out y, out z);
                this.ExpressionH = z ?? new TextExpression();
            }
        }

        public IExpression Round(IExpression expression, int decimalPlaces)
        {
            // Parses and evaluates the text, rounds each numeric entry of a matrix or vector
            // result and returns the result as a text expression; anything that does not evaluate
            // to an expression, or any error, returns the input.
            try
            {
                Parser parser = new Parser();
                string expText = expression.ToString();
                var exp = parser.Parse(expText);

                Processor processor = new Processor();

                object r = exp.Execute();
                if (r is IExpression)
                {
                    if (r is Matrix matrix)
                    {
                        // A matrix's arguments are its row vectors, so each Number inside each row
                        // is rounded in place; entries that are not Number are left alone.
                        for (int i = 0; i < matrix.Arguments.Length; i++)
                        {
                            Vector vector = matrix.Arguments[i];
                            for (int j = 0; j < vector.Arguments.Length; j++)
                            {
                                Number number = vector.Arguments[j] as Number;
                                if (number != null)
                                {
                                    // Math.Round with no mode given rounds a value exactly halfway
                                    // to the even digit. Example: with 5 places, 3.14159265
                                    // becomes 3.14159.
                                    number.Value = Math.Round(number.Value, decimalPlaces);
                                }
                            }
                        }
                    }
                    else if (r is Vector vector)
                    {
                        for (int i = 0; i < vector.Arguments.Length; i++)
                        {
                            Number number = vector.Arguments[i] as Number;
                            if (number != null)
                            {
                                number.Value = Math.Round(number.Value, decimalPlaces);
                            }
                        }
                    }
                    return ((IExpression)r).ToTextExpression();
                }
            }
            catch
            {
                // ignored
            }
            return expression;
        }

        /// <summary>
        /// Keeps only the text form; the tree itself is not stored.
        /// </summary>
        public void Copy()
        {
            this.CopiedValue = CurrentExpression.ToString();
        }

        public void Paste()
        {
            // Parses the stored text into a new tree and replaces the current slot through the
            // setter, which refocuses it; text that does not parse is logged and nothing changes.
            if(!String.IsNullOrEmpty(this.CopiedValue))
            {
                try
                {
                    Parser parser = new Parser();
                    var exp = parser.Parse(this.CopiedValue);
                    this.CurrentExpression = exp.ToTextExpression();
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            }
        }
    }
}

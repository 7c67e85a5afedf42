/*
 * Builds the formula-entry keypad and keeps it in step with the shared Function view model.
 * OnCreateView inflates the layout and wires every key, tab, spinner and menu item to view model
 * calls. It also subscribes to the view model's PropertyChanged, so the result row, the f/g/h tabs
 * and the variable keys follow the view model's state. Sub-menu panels open and close by animating
 * one row's layout weight and fading an overlay, and currentSubViewWeight and lastSubView carry
 * state from OpenSubMenu to CloseSubMenu. The matrix, vector, condition, constants and results
 * editors are swapped into a single child container, which ShowChildView and HideChildView fade in
 * and out against the number grid. Save validates the expressions and then computes, solves or
 * hands them off for plotting; OnDestroyView removes the subscriptions that OnCreateView added.
 */
using System;
using System.Numerics;
using System.Threading.Tasks;
using Android.Animation;
using Android.App;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Views.Animations;
using Android.Widget;
using Graph3D.ViewModels;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight;
using System.Linq;
using xFunc.Maths;
using xFunc.Maths.Expressions;
using xFunc.Maths.Expressions.ComplexNumbers;
using Graph3D.Resources;
using Info.Hoang8f.Android.Segmented;
using xFunc.Maths.Expressions.Matrices;
using xFunc.Maths.Expressions.Statistical;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Xna.Framework;
using xFunc.Maths.Expressions.Trigonometric;
using Color = Android.Graphics.Color;
using Vector2 = Microsoft.Xna.Framework.Vector2;

namespace Graph3D.Android.Fragments
{
    /// <summary>
    /// Keypad screen for entering formulas. It forwards every key to the shared Function view
    /// model, shows the result, and hosts the matrix, vector, condition, constants and results
    /// editors in one child container.
    /// </summary>
    public class FunctionFragment : Fragment
    {
        /// <summary>
        /// Created by the first ShowConstants call and then reused, so the same fragment instance,
        /// with the handlers attached to it at creation, goes back into the child container on
        /// every later visit.
        /// </summary>
        ConstantsFragment constantsView;

        /// <summary>
        /// Mode picker. UpdateMode moves its selection to the mode's enum value, and its
        /// ItemSelected handler passes the chosen position on to the Mode view model.
        /// </summary>
        Spinner spinnerMode;

        /// <summary>
        /// Keypad grid whose LinearLayout weight UpdateSingleResult switches between 25 and 31.
        /// Touches on it are relayed to the game's expression container instead of being handled by
        /// Android views.
        /// </summary>
        RelativeLayout gridContainer;
        /// <summary>
        /// gridSubMenu is the row whose weight the sub-menu animations change, and gridDisableView
        /// is the overlay shown while a panel is open. gridNumberView is hidden while a child
        /// editor is showing. The remaining fields are the panels that GetSubView returns.
        /// </summary>
        View gridDisableView, gridSubMenu, gridNumberView, gridSigma, gridComplex, gridLogarithmic, gridMatrixAndVectors, gridTrigonometrical, gridVariables, gridRounding, gridOperators;

        /// <summary>
        /// sgFn selects which of f, g and h is being edited. sgComplexMode takes its place while a
        /// complex result is shown.
        /// </summary>
        SegmentedGroup sgFn, sgComplexMode;
        RadioButton radioF;
        RadioButton radioG;
        RadioButton radioH;
        RadioButton radioRectMode;
        RadioButton radioPolarMode;

        /// <summary>
        /// Variable keys whose icon, enabled state and tint UpdateMode rewrites for each mode. The
        /// X and Y click handlers also pick the letter they insert from the current mode.
        /// </summary>
        ImageButton cmdX;
        ImageButton cmdY;
        ImageButton cmdZ;

        /// <summary>
        /// Result row: the value text, plus the base, multiplier and exponent views that
        /// UpdateSingleResult shows only for scientific results.
        /// </summary>
        View gridSingleResult;
        TextView tvSingleResultValue;
        TextView tvSingleResultBase10;
        TextView tvSingleResultBaseMul;
        TextView tvSingleResultExponent;

        Switch swHyperbolic;

        /// <summary>
        /// Panel shown by the latest OpenSubMenu call. It stays set after CloseSubMenu fades it
        /// out, and the next OpenSubMenu hides it before showing another panel.
        /// </summary>
        View lastSubView;
        /// <summary>
        /// Matches the default sub-menu weight used by OpenSubMenu.
        /// </summary>
        float currentSubViewWeight = 8;

        /// <summary>
        /// Single host for every child editor. ShowChildView and HideChildView fade it in and out,
        /// and each Show method replaces its content.
        /// </summary>
        FrameLayout childViewContainer;

        /// <summary>
        /// Kept in fields so OnDestroyView can remove the exact delegate instances added in
        /// OnCreateView; a new lambda would not match them and would remove nothing.
        /// </summary>
        EventHandler modeSelectionChanged;
        System.ComponentModel.PropertyChangedEventHandler functionChanged;

        /// <summary>
        /// Raised only by Save, after a plotting mode's expressions pass validation and the type
        /// check and have been saved.
        /// </summary>
        public event EventHandler Hide;

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            base.OnCreateView(inflater, container, savedInstanceState);

            // The view is inflated with attachToRoot set to false, so the fragment framework, not
            // this call, adds it to the container.
            var view = inflater.Inflate(Resource.Layout.FunctionView, container, false);

            var appFont = Typeface.CreateFromAsset(Activity.Assets, "fonts/asanamath.otf");

            // Initialize
            var buttonHome = view.FindViewById<Button>(Resource.Id.fv_Mode);
            // A new popup is built on every tap. Its menu resource is picked from the mode at that
            // moment, so the derive entries match the variables of the current mode.
            buttonHome.Click += (s, e) =>
            {
                var fn = ViewModelLocator.SharedLocator.Function;

                var popup = new PopupMenu(Activity, (View)s);
                // Each menu id maps to one view model action. Derivative entries pass the variable
                // name as a string, including θ and φ for the Polar and Sphere menu.
                popup.MenuItemClick += (sender, args) =>
                {
                    var itemId = args.Item.ItemId;
                    switch (itemId)
                    {
                        case Resource.Id.menu_solve:
                            // The current expression is captured before the mode and index change
                            // and written back afterwards, so Solve runs on the formula the user
                            // was editing rather than on whatever the Calculator slot holds.
                            var expr = fn.CurrentExpression;
                            // If the view model raises its "SelectedMode" notification here, the
                            // handler below runs UpdateMode, which checks the f tab and so also
                            // sets the index to 0 through the tab handler, before the saved
                            // expression is written back.
                            fn.SelectedMode = CalculatorMode.Calculator;
                            fn.SelectedExpressionIndex = 0;
                            fn.CurrentExpression = expr;

                            // The solve variable is always x here, whichever mode was active when
                            // the menu opened.
                            fn.Solve("x");
                            break;
                        case Resource.Id.menu_simplify:
                            fn.Simplify();
                            break;
                        case Resource.Id.menu_deriveX:
                            fn.Derive("x");
                            break;
                        case Resource.Id.menu_deriveY:
                            fn.Derive("y");
                            break;
                        case Resource.Id.menu_deriveZ:
                            fn.Derive("z");
                            break;
                        case Resource.Id.menu_deriveT:
                            fn.Derive("t");
                            break;
                        case Resource.Id.menu_deriveU:
                            fn.Derive("u");
                            break;
                        case Resource.Id.menu_deriveV:
                            fn.Derive("v");
                            break;
                        case Resource.Id.menu_deriveTheta:
                            fn.Derive("θ");
                            break;
                        case Resource.Id.menu_derivePhi:
                            fn.Derive("φ");
                            break;
                        default:
                            break;
                    }
                };
                var selMode = ViewModelLocator.SharedLocator.Function.SelectedMode;

                var menu = Resource.Menu.functionModeMenu;
                // Polar and Sphere get the menu with θ/φ derivatives, parametric modes get the u/v
                // menu, and every other mode gets the default menu.
                if (selMode == CalculatorMode.Polar || selMode == CalculatorMode.Sphere) menu = Resource.Menu.functionModeImplicitMenu;
                else if (selMode == CalculatorMode.Param2D || selMode == CalculatorMode.Param3D) menu = Resource.Menu.functionModeParamMenu;
                var menuInflater = new MenuInflater(Activity);
                // Items are inflated into the popup's own menu, so the MenuItemClick handler above
                // receives them by their resource ids.
                menuInflater.Inflate(menu, popup.Menu);
                popup.Show();
            };

            childViewContainer = view.FindViewById<FrameLayout>(Resource.Id.fv_ChildViewContainer);

            gridContainer = view.FindViewById<RelativeLayout>(Resource.Id.fv_GridContainer);

            gridSubMenu = view.FindViewById(Resource.Id.fv_GridSubMenu);
            gridDisableView = view.FindViewById(Resource.Id.fv_GridDisable);
            gridNumberView = view.FindViewById(Resource.Id.grid_number);

            gridContainer.Touch += (s, e) =>
            {
                // Raw screen coordinates are passed because the expression container is drawn by
                // the game over the whole screen, not in this view's local coordinates. A fixed
                // touch id of 1 makes the three events form a single gesture.
                var position = new Vector2(e.Event.RawX, e.Event.RawY);
                switch (e.Event.Action)
                {
                    case MotionEventActions.Down:
                        // Each forwarded action becomes the matching touch state. Only Down, Move
                        // and Up are passed on; Cancel and other actions fall into the default
                        // branch, which is still consumed below.
                        Graph3DGame.Current.ExpressionContainer.OnTouchDown(new TouchLocation(1, TouchLocationState.Pressed, position));
                        break;
                    case MotionEventActions.Move:
                        Graph3DGame.Current.ExpressionContainer.OnTouchMove(new TouchLocation(1, TouchLocationState.Moved, position));
                        break;
                    case MotionEventActions.Up:
                        Graph3DGame.Current.ExpressionContainer.OnTouchUp(new TouchLocation(1, TouchLocationState.Released, position));
                        break;
                    default:
                        break;
                }
                // The touch is consumed so the layout under the grid does not also react to it.
                e.Handled = true;
            };

            gridSigma = view.FindViewById(Resource.Id.grid_tab_sigma);
            gridMatrixAndVectors = view.FindViewById(Resource.Id.grid_tab_matrixAndVectors);
            gridLogarithmic = view.FindViewById(Resource.Id.grid_tab_logarithmic);
            gridTrigonometrical = view.FindViewById(Resource.Id.grid_tab_trig);
            gridComplex = view.FindViewById(Resource.Id.grid_tab_complex);
            gridOperators = view.FindViewById(Resource.Id.grid_tab_operators);
            gridVariables = view.FindViewById(Resource.Id.grid_tab_variables);
            gridRounding = view.FindViewById(Resource.Id.grid_tab_rounding);

            gridSingleResult = view.FindViewById(Resource.Id.grid_single_value);
            tvSingleResultBase10 = view.FindViewById<TextView>(Resource.Id.tv_result_base10);
            tvSingleResultBaseMul = view.FindViewById<TextView>(Resource.Id.tv_result_base_mul);
            tvSingleResultExponent = view.FindViewById<TextView>(Resource.Id.tv_result_exponent);
            tvSingleResultValue = view.FindViewById<TextView>(Resource.Id.tv_result_value);

            swHyperbolic = view.FindViewById<Switch>(Resource.Id.sw_hyperbolic);
            // Every toggle writes the switch's current state to IsHyperbolic. Nothing on this
            // screen reads the flag back or sets the switch from the view model.
            swHyperbolic.CheckedChange += (a, b) =>
            {
                ViewModelLocator.SharedLocator.Function.IsHyperbolic = swHyperbolic.Checked;
            };

            // The tab order f, g, h maps to SelectedExpressionIndex 0, 1, 2 in the CheckedChange
            // handler below.
            radioF = view.FindViewById<RadioButton>(Resource.Id.rb_FN1);
            radioG = view.FindViewById<RadioButton>(Resource.Id.rb_FN2);
            radioH = view.FindViewById<RadioButton>(Resource.Id.rb_FN3);
            sgFn = view.FindViewById<SegmentedGroup>(Resource.Id.rg_fn);
            sgFn.CheckedChange += (s, e) =>
            {
                // All three states are read first, and the first checked button in the order f, g,
                // h decides the index.
                var checkedF = radioF.Checked;
                var checkedG = radioG.Checked;
                var checkedH = radioH.Checked;
                // The radio buttons are exclusive, so at most one branch applies. If none is
                // checked, the index is left unchanged.
                if(checkedF) { ViewModelLocator.SharedLocator.Function.SelectedExpressionIndex = 0; }
                else if(checkedG) { ViewModelLocator.SharedLocator.Function.SelectedExpressionIndex = 1; }
                else if(checkedH) { ViewModelLocator.SharedLocator.Function.SelectedExpressionIndex = 2; }
            };

            radioRectMode = view.FindViewById<RadioButton>(Resource.Id.rb_Rectangular);
            radioPolarMode = view.FindViewById<RadioButton>(Resource.Id.rb_Polar);
            sgComplexMode = view.FindViewById<SegmentedGroup>(Resource.Id.rg_complex_mode);
            sgComplexMode.CheckedChange += (s, e) =>
            {
                // Any state other than Rectangular being checked maps to Polar.
                ViewModelLocator.SharedLocator.Function.OutputMode = radioRectMode.Checked ? ComplexMode.Rectangle : ComplexMode.Polar;
            };

            var buttonNlog = view.FindViewById<Button>(Resource.Id.button_nlog);
            buttonNlog.Click += (a, b) =>
            {
                // Each of these operator keys inserts a single character token. Which expression a
                // token becomes is decided by the view model's InsertDigit.
                ViewModelLocator.SharedLocator.Function.InsertDigit('<');
                CloseSubMenu();
            };
            var buttonNpow = view.FindViewById<Button>(Resource.Id.button_npow);
            buttonNpow.Click += (a, b) =>
            {
                ViewModelLocator.SharedLocator.Function.InsertDigit('≤');
                CloseSubMenu();
            };
            var buttonOpow = view.FindViewById<Button>(Resource.Id.button_opow);
            buttonOpow.Click += (a, b) =>
            {
                ViewModelLocator.SharedLocator.Function.InsertDigit('>');
                CloseSubMenu();
            };
            var buttonNroot = view.FindViewById<Button>(Resource.Id.button_noroot);
            buttonNroot.Click += (a, b) =>
            {
                ViewModelLocator.SharedLocator.Function.InsertDigit('≥');
                CloseSubMenu();
            };
            var buttonOroot = view.FindViewById<Button>(Resource.Id.button_ooroot);
            buttonOroot.Click += (a, b) =>
            {
                ViewModelLocator.SharedLocator.Function.InsertDigit('≡');
                CloseSubMenu();
            };
            var buttonModulo = view.FindViewById<Button>(Resource.Id.button_mod);
            buttonModulo.Click += (a, b) =>
            {
                ViewModelLocator.SharedLocator.Function.InsertDigit('≠');
                CloseSubMenu();
            };
            // The bitwise keys follow the same pattern as the keys above: one character is passed
            // to InsertDigit, then the open panel is folded away.
            var buttonBitAnd = view.FindViewById<Button>(Resource.Id.button_and);
            buttonBitAnd.Click += (a, b) =>
            {
                ViewModelLocator.SharedLocator.Function.InsertDigit('&');
                CloseSubMenu();
            };
            var buttonBitOr = view.FindViewById<Button>(Resource.Id.button_or);
            buttonBitOr.Click += (a, b) =>
            {
                ViewModelLocator.SharedLocator.Function.InsertDigit('|');
                CloseSubMenu();
            };
            var buttonBitXor = view.FindViewById<Button>(Resource.Id.button_xor);
            buttonBitXor.Click += (a, b) =>
            {
                ViewModelLocator.SharedLocator.Function.InsertDigit('⊻');
                CloseSubMenu();
            };
            var buttonBitNand = view.FindViewById<Button>(Resource.Id.button_nand);
            buttonBitNand.Click += (a, b) =>
            {
                ViewModelLocator.SharedLocator.Function.InsertDigit('⊼');
                CloseSubMenu();
            };
            var buttonBitNor = view.FindViewById<Button>(Resource.Id.button_nor);
            buttonBitNor.Click += (a, b) =>
            {
                ViewModelLocator.SharedLocator.Function.InsertDigit('⊽');
                CloseSubMenu();
            };
            var buttonBitNotAnd = view.FindViewById<Button>(Resource.Id.button_notand);
            buttonBitNotAnd.Click += (a, b) =>
            {
                ViewModelLocator.SharedLocator.Function.InsertDigit('~');
                CloseSubMenu();
            };
            
            // The order of these labels fixes the mapping from spinner position to angle
            // measurement.
            var adapter = new ArrayAdapter<string>(Activity, global::Android.Resource.Layout.SimpleSpinnerItem, new string[] { "DEG", "RAD", "GRA" });
            // The drop-down uses the platform's stock item layout, so the three labels appear as
            // plain text rows.
            adapter.SetDropDownViewResource(global::Android.Resource.Layout.SimpleSpinnerDropDownItem);

            var spinnerRM = view.FindViewById<Spinner>(Resource.Id.spinner_rm);
            spinnerRM.Adapter = adapter;
            // The spinner position is cast straight to the angle enum in both directions. The
            // "DEG", "RAD", "GRA" order must match the enum's order.
            spinnerRM.SetSelection((int)Settings.Current.AngleMeasurement);
            spinnerRM.ItemSelected += (s, e) =>
            {
                // Example: choosing "GRA" (position 2) sets Measurement to the enum value 2. The
                // stored setting only seeds the spinner; a later choice is written to the view
                // model alone.
                ViewModelLocator.SharedLocator.Function.Measurement = (xFunc.Maths.Expressions.AngleMeasurement)e.Position;
            };

            // Mode changes in the Mode view model are pushed into Function. Its "SelectedMode"
            // notification then updates this screen through UpdateMode.
            ViewModelLocator.SharedLocator.Mode.SelectionChanged += modeSelectionChanged = (s, e) =>
            {
                // Copies the Mode view model's selection into Function. Without this handler, the
                // mode spinner would change Mode only, and the keys and tabs here would not
                // follow.
                ViewModelLocator.SharedLocator.Function.SelectedMode = ViewModelLocator.SharedLocator.Mode.SelectedMode;
            };

            // Builds one title and subtitle per mode, in the order GetModes returns them, so
            // spinner position i stands for the i-th mode.
            var modeOptions = ViewModelLocator.SharedLocator.Mode.GetModes().Select(m => new SpinnerItem
            {
                Title = ViewModelLocator.SharedLocator.Mode.GetModeName(m),
                Description = ViewModelLocator.SharedLocator.Mode.GetSubTitle(m)
            }).ToArray();

            spinnerMode = view.FindViewById<Spinner>(Resource.Id.spinner_mode);
            spinnerMode.Adapter = new ModeAdapter(Activity, modeOptions);
            // The round trip goes spinner, Mode.Select, SelectionChanged, Function.SelectedMode,
            // the "SelectedMode" notification, and UpdateMode, which sets the spinner to the same
            // position again.
            spinnerMode.ItemSelected += (s, e) =>
            {
                ViewModelLocator.SharedLocator.Mode.Select(e.Position);
            };
            // Selecting the stored index may raise ItemSelected, which re-selects the same mode in
            // the Mode view model.
            spinnerMode.SetSelection(ViewModelLocator.SharedLocator.Mode.SelectedIndex);

            // These callbacks receive the sizes chosen in the matrix, vector and condition editors
            // when Save is tapped there.
            MatrixDelegate matrixDelegate = (columns, rows) =>
            {
                // Each callback turns the sizes chosen in an editor into an insertion on the view
                // model. The first three differ only in which insert method they call.
                ViewModelLocator.SharedLocator.Function.InsertMatrix(columns, rows);
            };
            MatrixDelegate invDelegate = (columns, rows) =>
            {
                ViewModelLocator.SharedLocator.Function.InsertInverse(columns, rows);
            };
            MatrixDelegate traDelegate = (columns, rows) =>
            {
                ViewModelLocator.SharedLocator.Function.InsertTranspose(columns, rows);
            };
            VectorDelegate vectorDelegate = (size) =>
            {
                ViewModelLocator.SharedLocator.Function.InsertVector(size);
            };
            VectorDelegate mcDelegate = (size) =>
            {
                // The condition editor reports its count through the vector delegate shape, so the
                // chosen size becomes the number of conditions inserted.
                ViewModelLocator.SharedLocator.Function.InsertMultiCondition(size);
            };
            ConstantDelegate constantsDelegate = (constant) =>
            {
                // Constants picked in the constants editor go through InsertDigit, the same entry
                // point the keypad keys use.
                ViewModelLocator.SharedLocator.Function.InsertDigit(constant);
            };
            
            var buttonSave = view.FindViewById<ImageButton>(Resource.Id.button_save);
            buttonSave.Click += (a, b) =>
            {
                // Validation, calculation, solving and the hand-off for plotting all happen in
                // Save.
                Save();
            };

            var showLogarithmic = view.FindViewById<ImageButton>(Resource.Id.button_functionlog);
            // Category buttons only open their panel. The row weight for each panel is decided
            // inside OpenSubMenu.
            showLogarithmic.Click += (s, e) => OpenSubMenu(SubMenu.Logarithmic);

            var showTrig = view.FindViewById<ImageButton>(Resource.Id.button_functiontrig);
            showTrig.Click += (s, e) => OpenSubMenu(SubMenu.Trigonometrical);

            var showComplex = view.FindViewById<ImageButton>(Resource.Id.button_functioncomplex);
            showComplex.Click += (s, e) => OpenSubMenu(SubMenu.ComplexNumbers);

            var showSigma = view.FindViewById<ImageButton>(Resource.Id.button_functionsigma);
            showSigma.Click += (s, e) => OpenSubMenu(SubMenu.Sigma);

            var showMatrixAndVectors = view.FindViewById<ImageButton>(Resource.Id.button_functionMatrixAndVectors);
            showMatrixAndVectors.Click += (s, e) => OpenSubMenu(SubMenu.MatrixAndVectors);

            var showVariable = view.FindViewById<ImageButton>(Resource.Id.button_functionvariables);
            showVariable.Click += (s, e) => OpenSubMenu(SubMenu.Variables);

            var showOperator = view.FindViewById<ImageButton>(Resource.Id.button_functionoperators);
            showOperator.Click += (s, e) => OpenSubMenu(SubMenu.Operators);

            var showRounding = view.FindViewById<ImageButton>(Resource.Id.button_functionrounding);
            showRounding.Click += (s, e) => OpenSubMenu(SubMenu.Rounding);

            var buttonMatrix = view.FindViewById<ImageButton>(Resource.Id.button_matrix);
            buttonMatrix.Click += (a, b) =>
            {
                // The panel is folded before the editor appears, so the overlay ends hidden and
                // does not stay over the keypad once the editor closes.
                CloseSubMenu();
                // Matrix, inverse and transpose share MatrixFragment. The type sets its title, and
                // the delegate decides which insertion the saved sizes feed.
                ShowMatrix(matrixDelegate, MatrixType.Matrix);
            };

            var buttonVector = view.FindViewById<ImageButton>(Resource.Id.button_vector);
            buttonVector.Click += (a, b) =>
            {
                CloseSubMenu();
                ShowVector(vectorDelegate);
            };

            var buttonDet = view.FindViewById<Button>(Resource.Id.button_det);
            buttonDet.Click += (a, b) =>
            {
                CloseSubMenu();
                // The determinant needs no size input, so it is inserted at once instead of
                // opening an editor.
                ViewModelLocator.SharedLocator.Function.Insert<Determinant>();
            };

            var buttonInv = view.FindViewById<ImageButton>(Resource.Id.button_inv);
            buttonInv.Click += (a, b) =>
            {
                CloseSubMenu();
                ShowMatrix(invDelegate, MatrixType.Inverse);
            };

            var buttonTransp = view.FindViewById<ImageButton>(Resource.Id.button_transp);
            buttonTransp.Click += (a, b) =>
            {
                CloseSubMenu();
                ShowMatrix(traDelegate, MatrixType.Transpose);
            };

            var buttonConstants = view.FindViewById<ImageButton>(Resource.Id.button_constants);
            // Opens the cached constants editor; ShowConstants explains how the callback from the
            // first call is kept.
            buttonConstants.Click += (s, e) => ShowConstants(constantsDelegate);

            gridDisableView.Click += (a, b) =>
            {
                CloseSubMenu();
            };

            var buttonAbs = view.FindViewById<ImageButton>(Resource.Id.button_abs);
            buttonAbs.Click += (a, b) =>
            {
                // Rounding-panel keys insert an expression node by type through the generic
                // Insert<T>, then close the panel.
                ViewModelLocator.SharedLocator.Function.Insert<Abs>();
                CloseSubMenu();
            };

            var buttonFloor = view.FindViewById<ImageButton>(Resource.Id.button_floor);
            buttonFloor.Click += (a, b) =>
            {
                ViewModelLocator.SharedLocator.Function.Insert<Floor>();
                CloseSubMenu();
            };

            var buttonCeil = view.FindViewById<ImageButton>(Resource.Id.button_ceil);
            buttonCeil.Click += (a, b) =>
            {
                ViewModelLocator.SharedLocator.Function.Insert<Ceil>();
                CloseSubMenu();
            };

            var buttonRound = view.FindViewById<ImageButton>(Resource.Id.button_round);
            buttonRound.Click += (a, b) =>
            {
                ViewModelLocator.SharedLocator.Function.Insert<RoundUnary>();
                CloseSubMenu();
            };

            var buttonSign = view.FindViewById<Button>(Resource.Id.button_sign);
            buttonSign.Click += (a, b) =>
            {
                ViewModelLocator.SharedLocator.Function.Insert<Sign>();
                CloseSubMenu();
            };

            var buttonFract = view.FindViewById<Button>(Resource.Id.button_fract);
            buttonFract.Click += (a, b) =>
            {
                ViewModelLocator.SharedLocator.Function.Insert<Fract>();
                CloseSubMenu();
            };

            var buttonFactorial = view.FindViewById<Button>(Resource.Id.button_factorial);
            buttonFactorial.Click += (a, b) =>
            {
                // The factorial goes in as a character through InsertDigit, not by node type like
                // its neighbours.
                ViewModelLocator.SharedLocator.Function.InsertDigit('!');
                CloseSubMenu();
            };

            var buttonSum = view.FindViewById<ImageButton>(Resource.Id.button_sum);
            buttonSum.Click += (a, b) =>
            {
                // Sigma-panel keys insert sum, product, definite integral, derivative and
                // NDerivative nodes by type, then close the panel.
                ViewModelLocator.SharedLocator.Function.Insert<Sum>();
                CloseSubMenu();
            };

            var buttonProduct = view.FindViewById<ImageButton>(Resource.Id.button_product);
            buttonProduct.Click += (a, b) =>
            {
                ViewModelLocator.SharedLocator.Function.Insert<Product>();
                CloseSubMenu();
            };

            var buttonIntegral = view.FindViewById<ImageButton>(Resource.Id.button_integral);
            buttonIntegral.Click += (a, b) =>
            {
                ViewModelLocator.SharedLocator.Function.Insert<DefiniteIntegral>();
                CloseSubMenu();
            };

            var buttonDerivative = view.FindViewById<ImageButton>(Resource.Id.button_derivative);
            buttonDerivative.Click += (a, b) =>
            {
                ViewModelLocator.SharedLocator.Function.Insert<Derivative>();
                CloseSubMenu();
            };

            var buttonNthDerivative = view.FindViewById<ImageButton>(Resource.Id.button_nderivative);
            buttonNthDerivative.Click += (a, b) =>
            {
                ViewModelLocator.SharedLocator.Function.Insert<NDerivative>();
                CloseSubMenu();
            };

            var buttonI = view.FindViewById<Button>(Resource.Id.button_imaginaryunit);
            buttonI.Click += (a, b) =>
            {
                // On the complex panel, the imaginary unit and the two angle marks go in as
                // characters, while phase, real part and imaginary part are inserted by node type.
                ViewModelLocator.SharedLocator.Function.InsertDigit('i');
                CloseSubMenu();
            };

            var buttonPhase = view.FindViewById<Button>(Resource.Id.button_phase);
            buttonPhase.Click += (a, b) =>
            {
                ViewModelLocator.SharedLocator.Function.Insert<Phase>();
                CloseSubMenu();
            };

            var buttonRe = view.FindViewById<Button>(Resource.Id.button_real);
            buttonRe.Click += (a, b) =>
            {
                ViewModelLocator.SharedLocator.Function.Insert<Re>();
                CloseSubMenu();
            };

            var buttonIm = view.FindViewById<Button>(Resource.Id.button_imag);
            buttonIm.Click += (a, b) =>
            {
                ViewModelLocator.SharedLocator.Function.Insert<Im>();
                CloseSubMenu();
            };

            var buttonRad = view.FindViewById<Button>(Resource.Id.button_rad);
            buttonRad.Click += (a, b) =>
            {
                ViewModelLocator.SharedLocator.Function.InsertDigit('∠');
                CloseSubMenu();
            };

            var buttonDeg = view.FindViewById<Button>(Resource.Id.button_deg);
            buttonDeg.Click += (a, b) =>
            {
                ViewModelLocator.SharedLocator.Function.InsertDigit('°');
                CloseSubMenu();
            };

            cmdX = view.FindViewById<ImageButton>(Resource.Id.button_const_x);
            cmdX.Click += (a, b) =>
            {
                // The X key inserts the first free variable of the current mode: u for parametric
                // modes, θ for Polar and Sphere, x otherwise.
                var viewModel = ViewModelLocator.SharedLocator.Function;
                var variable = 'x';
                switch (viewModel.SelectedMode)
                {
                    case CalculatorMode.Param3D:
                    case CalculatorMode.Param2D:
                        variable = 'u';
                        break;
                    case CalculatorMode.Polar:
                    case CalculatorMode.Sphere:
                        variable = 'θ';
                        break;
                }
                viewModel.InsertDigit(variable);
            };

            cmdY = view.FindViewById<ImageButton>(Resource.Id.button_const_y);
            cmdY.Click += (a, b) =>
            {
                // The Y key inserts the second variable: v for parametric modes, φ for Polar and
                // Sphere, y otherwise.
                var viewModel = ViewModelLocator.SharedLocator.Function;
                var variable = 'y';
                switch (viewModel.SelectedMode)
                {
                    case CalculatorMode.Param3D:
                    case CalculatorMode.Param2D:
                        variable = 'v';
                        break;
                    case CalculatorMode.Polar:
                    case CalculatorMode.Sphere:
                        variable = 'φ';
                        break;
                }
                viewModel.InsertDigit(variable);
            };

            cmdZ = view.FindViewById<ImageButton>(Resource.Id.button_const_z);
            cmdZ.Click += (a, b) =>
            {
                // Z is inserted as z in every mode. UpdateMode enables this key only for Vector3D
                // and Implicit3D.
                ViewModelLocator.SharedLocator.Function.InsertDigit('z');
            };

            var buttonVar = view.FindViewById<ImageButton>(Resource.Id.button_const_var);
            buttonVar.Click += (a, b) =>
            {
                // This key always inserts t, with no choice based on the mode.
                ViewModelLocator.SharedLocator.Function.InsertDigit('t');
            };

            var buttonDiv = view.FindViewById<ImageButton>(Resource.Id.button_div);
            buttonDiv.Click += (a, b) =>
            {
                // These keys insert templates by name. The string is interpreted by
                // InsertExpression, so it must match a name that method knows.
                ViewModelLocator.SharedLocator.Function.InsertExpression("div");
            };

            var buttonLROR = view.FindViewById<Button>(Resource.Id.button_lr_or);
            buttonLROR.Click += (a, b) =>
            {
                // Parentheses are sent as separate characters, and nothing here checks that they
                // balance.
                ViewModelLocator.SharedLocator.Function.InsertDigit('(');
            };

            var buttonRROR = view.FindViewById<Button>(Resource.Id.button_rr_or);
            buttonRROR.Click += (a, b) =>
            {
                ViewModelLocator.SharedLocator.Function.InsertDigit(')');
            };

            var buttonEuler = view.FindViewById<ImageButton>(Resource.Id.button_euler);
            buttonEuler.Click += (a, b) =>
            {
                ViewModelLocator.SharedLocator.Function.InsertExpression("naturalbase");
            };

            var buttonPow = view.FindViewById<ImageButton>(Resource.Id.button_pow);
            buttonPow.Click += (a, b) =>
            {
                ViewModelLocator.SharedLocator.Function.InsertExpression("power");
            };

            var buttonPow2 = view.FindViewById<ImageButton>(Resource.Id.button_pow2);
            buttonPow2.Click += (a, b) =>
            {
                ViewModelLocator.SharedLocator.Function.InsertExpression("square");
            };

            var buttonSqrt = view.FindViewById<ImageButton>(Resource.Id.button_sqrt);
            buttonSqrt.Click += (a, b) =>
            {
                // Roots are inserted by node type like the panel functions, but these keys sit on
                // the main grid and have no panel to close.
                ViewModelLocator.SharedLocator.Function.Insert<Sqrt>();
            };

            var buttonNthRoot = view.FindViewById<ImageButton>(Resource.Id.button_nthroot);
            buttonNthRoot.Click += (a, b) =>
            {
                ViewModelLocator.SharedLocator.Function.Insert<Root>();
            };

            var buttonMultiCondition = view.FindViewById<ImageButton>(Resource.Id.button_multicondition);
            buttonMultiCondition.Click += (a, b) =>
            {
                CloseSubMenu();
                // Opens the vector editor under the title Conditions. Its saved size becomes the
                // number of conditions passed to InsertMultiCondition.
                ShowCondition(mcDelegate);
            };

            var buttonSin = view.FindViewById<Button>(Resource.Id.button_sin);
            buttonSin.Click += (a, b) =>
            {
                // Trig-panel keys close the panel first and then insert the function node. Both
                // steps run within the same click.
                CloseSubMenu();
                ViewModelLocator.SharedLocator.Function.Insert<Sin>();
            };

            var buttonCos = view.FindViewById<Button>(Resource.Id.button_cos);
            buttonCos.Click += (a, b) =>
            {
                CloseSubMenu();
                ViewModelLocator.SharedLocator.Function.Insert<Cos>();
            };

            var buttonTan = view.FindViewById<Button>(Resource.Id.button_tan);
            buttonTan.Click += (a, b) =>
            {
                CloseSubMenu();
                ViewModelLocator.SharedLocator.Function.Insert<Tan>();
            };

            var buttonCsc = view.FindViewById<Button>(Resource.Id.button_csc);
            buttonCsc.Click += (a, b) =>
            {
                CloseSubMenu();
                ViewModelLocator.SharedLocator.Function.Insert<Csc>();
            };

            var buttonSec = view.FindViewById<Button>(Resource.Id.button_sec);
            buttonSec.Click += (a, b) =>
            {
                CloseSubMenu();
                ViewModelLocator.SharedLocator.Function.Insert<Sec>();
            };

            var buttonCot = view.FindViewById<Button>(Resource.Id.button_cot);
            buttonCot.Click += (a, b) =>
            {
                CloseSubMenu();
                ViewModelLocator.SharedLocator.Function.Insert<Cot>();
            };

            var buttonArcSin = view.FindViewById<Button>(Resource.Id.button_arcsin);
            buttonArcSin.Click += (a, b) =>
            {
                CloseSubMenu();
                ViewModelLocator.SharedLocator.Function.Insert<Arcsin>();
            };

            var buttonArcCos = view.FindViewById<Button>(Resource.Id.button_arccos);
            buttonArcCos.Click += (a, b) =>
            {
                CloseSubMenu();
                ViewModelLocator.SharedLocator.Function.Insert<Arccos>();
            };

            var buttonArcTan = view.FindViewById<Button>(Resource.Id.button_arctan);
            buttonArcTan.Click += (a, b) =>
            {
                CloseSubMenu();
                ViewModelLocator.SharedLocator.Function.Insert<Arctan>();
            };

            var buttonArcSec = view.FindViewById<Button>(Resource.Id.button_arcsec);
            buttonArcSec.Click += (a, b) =>
            {
                CloseSubMenu();
                ViewModelLocator.SharedLocator.Function.Insert<Arcsec>();
            };

            var buttonArcCsc = view.FindViewById<Button>(Resource.Id.button_arccsc);
            buttonArcCsc.Click += (a, b) =>
            {
                CloseSubMenu();
                ViewModelLocator.SharedLocator.Function.Insert<Arccsc>();
            };

            var buttonArcCot = view.FindViewById<Button>(Resource.Id.button_arccot);
            buttonArcCot.Click += (a, b) =>
            {
                CloseSubMenu();
                ViewModelLocator.SharedLocator.Function.Insert<Arccot>();
            };

            var buttonLog = view.FindViewById<Button>(Resource.Id.button_log);
            buttonLog.Click += (a, b) =>
            {
                CloseSubMenu();
                // Logarithm-panel keys insert one node type each: Log, Lg, Ln and Lb.
                ViewModelLocator.SharedLocator.Function.Insert<Log>();
            };
            var buttonLog10 = view.FindViewById<Button>(Resource.Id.button_log10);
            buttonLog10.Click += (a, b) =>
            {
                CloseSubMenu();
                ViewModelLocator.SharedLocator.Function.Insert<Lg>();
            };
            var buttonLn = view.FindViewById<Button>(Resource.Id.button_ln);
            buttonLn.Click += (a, b) =>
            {
                CloseSubMenu();
                ViewModelLocator.SharedLocator.Function.Insert<Ln>();
            };
            var buttonLog2 = view.FindViewById<Button>(Resource.Id.button_log2);
            buttonLog2.Click += (a, b) =>
            {
                CloseSubMenu();
                ViewModelLocator.SharedLocator.Function.Insert<Lb>();
            };

            var buttonA = view.FindViewById<Button>(Resource.Id.button_a);
            buttonA.Click += (a, b) =>
            {
                // The letters on the variables panel are fixed. Unlike cmdX and cmdY, the x and y
                // keys here do not change with the mode.
                CloseSubMenu();
                ViewModelLocator.SharedLocator.Function.InsertDigit('a');
            };
            var buttonB = view.FindViewById<Button>(Resource.Id.button_b);
            buttonB.Click += (a, b) =>
            {
                CloseSubMenu();
                ViewModelLocator.SharedLocator.Function.InsertDigit('b');
            };
            var buttonD = view.FindViewById<Button>(Resource.Id.button_d);
            buttonD.Click += (a, b) =>
            {
                CloseSubMenu();
                ViewModelLocator.SharedLocator.Function.InsertDigit('d');
            };
            var buttonJ = view.FindViewById<Button>(Resource.Id.button_j);
            buttonJ.Click += (a, b) =>
            {
                CloseSubMenu();
                ViewModelLocator.SharedLocator.Function.InsertDigit('j');
            };
            var buttonK = view.FindViewById<Button>(Resource.Id.button_k);
            buttonK.Click += (a, b) =>
            {
                CloseSubMenu();
                ViewModelLocator.SharedLocator.Function.InsertDigit('k');
            };
            var buttonL = view.FindViewById<Button>(Resource.Id.button_l);
            buttonL.Click += (a, b) =>
            {
                CloseSubMenu();
                ViewModelLocator.SharedLocator.Function.InsertDigit('l');
            };
            var buttonM = view.FindViewById<Button>(Resource.Id.button_m);
            buttonM.Click += (a, b) =>
            {
                CloseSubMenu();
                ViewModelLocator.SharedLocator.Function.InsertDigit('m');
            };
            var buttonN = view.FindViewById<Button>(Resource.Id.button_n);
            buttonN.Click += (a, b) =>
            {
                CloseSubMenu();
                ViewModelLocator.SharedLocator.Function.InsertDigit('n');
            };
            var buttonT = view.FindViewById<Button>(Resource.Id.button_t);
            buttonT.Click += (a, b) =>
            {
                CloseSubMenu();
                ViewModelLocator.SharedLocator.Function.InsertDigit('t');
            };
            var buttonX = view.FindViewById<Button>(Resource.Id.button_x);
            buttonX.Click += (a, b) =>
            {
                CloseSubMenu();
                ViewModelLocator.SharedLocator.Function.InsertDigit('x');
            };
            var buttonY = view.FindViewById<Button>(Resource.Id.button_y);
            buttonY.Click += (a, b) =>
            {
                CloseSubMenu();
                ViewModelLocator.SharedLocator.Function.InsertDigit('y');
            };
            var buttonZ = view.FindViewById<Button>(Resource.Id.button_z);
            buttonZ.Click += (a, b) =>
            {
                CloseSubMenu();
                ViewModelLocator.SharedLocator.Function.InsertDigit('z');
            };

            var buttonBackspace = view.FindViewById<ImageButton>(Resource.Id.button_backspace);
            buttonBackspace.Click += (a, b) =>
            {
                // Backspace and AC act directly on the view model's expression, without
                // confirmation or undo on this screen.
                ViewModelLocator.SharedLocator.Function.Delete();
            };
            var buttonClear = view.FindViewById<Button>(Resource.Id.button_ac);
            buttonClear.Click += (a, b) =>
            {
                ViewModelLocator.SharedLocator.Function.Clear();
            };
            var buttonLeft = view.FindViewById<ImageButton>(Resource.Id.button_left);
            buttonLeft.Touch += (s, e) =>
            {
                // Cursor keys work on press-and-hold. Movement starts on Down and stops on Up.
                // Other actions, including Cancel, are ignored here.
                if(e.Event.Action == MotionEventActions.Down) ViewModelLocator.SharedLocator.Function.BeginCursorLeft();
                else if(e.Event.Action == MotionEventActions.Up) ViewModelLocator.SharedLocator.Function.ReleaseCursorLeft();
            };
            var buttonRight = view.FindViewById<ImageButton>(Resource.Id.button_right);
            buttonRight.Touch += (s, e) =>
            {
                // Same press-and-hold handling as the left key, calling the right-hand Begin and
                // Release methods.
                if(e.Event.Action == MotionEventActions.Down) ViewModelLocator.SharedLocator.Function.BeginCursorRight();
                else if(e.Event.Action == MotionEventActions.Up) ViewModelLocator.SharedLocator.Function.ReleaseCursorRight();
            };

            var buttonN0 = view.FindViewById<Button>(Resource.Id.button_0);
            buttonN0.Click += (a, b) =>
            {
                // Digit keys insert their character and leave any open sub-menu untouched.
                ViewModelLocator.SharedLocator.Function.InsertDigit('0');
            };
            var buttonN1 = view.FindViewById<Button>(Resource.Id.button_1);
            buttonN1.Click += (a, b) =>
            {
                ViewModelLocator.SharedLocator.Function.InsertDigit('1');
            };
            var buttonN2 = view.FindViewById<Button>(Resource.Id.button_2);
            buttonN2.Click += (a, b) =>
            {
                ViewModelLocator.SharedLocator.Function.InsertDigit('2');
            };
            var buttonN3 = view.FindViewById<Button>(Resource.Id.button_3);
            buttonN3.Click += (a, b) =>
            {
                ViewModelLocator.SharedLocator.Function.InsertDigit('3');
            };
            var buttonN4 = view.FindViewById<Button>(Resource.Id.button_4);
            buttonN4.Click += (a, b) =>
            {
                ViewModelLocator.SharedLocator.Function.InsertDigit('4');
            };
            var buttonN5 = view.FindViewById<Button>(Resource.Id.button_5);
            buttonN5.Click += (a, b) =>
            {
                ViewModelLocator.SharedLocator.Function.InsertDigit('5');
            };
            var buttonN6 = view.FindViewById<Button>(Resource.Id.button_6);
            buttonN6.Click += (a, b) =>
            {
                ViewModelLocator.SharedLocator.Function.InsertDigit('6');
            };
            var buttonN7 = view.FindViewById<Button>(Resource.Id.button_7);
            buttonN7.Click += (a, b) =>
            {
                ViewModelLocator.SharedLocator.Function.InsertDigit('7');
            };
            var buttonN8 = view.FindViewById<Button>(Resource.Id.button_8);
            buttonN8.Click += (a, b) =>
            {
                ViewModelLocator.SharedLocator.Function.InsertDigit('8');
            };
            var buttonN9 = view.FindViewById<Button>(Resource.Id.button_9);
            buttonN9.Click += (a, b) =>
            {
                ViewModelLocator.SharedLocator.Function.InsertDigit('9');
            };
            var buttonComma = view.FindViewById<Button>(Resource.Id.button_comma);
            buttonComma.Click += (a, b) =>
            {
                // The decimal key inserts a period, whatever its resource name says.
                ViewModelLocator.SharedLocator.Function.InsertDigit('.');
            };
            var buttonMul = view.FindViewById<Button>(Resource.Id.button_mul);
            buttonMul.Click += (a, b) =>
            {
                // The arithmetic operators are single characters passed through InsertDigit as
                // well.
                ViewModelLocator.SharedLocator.Function.InsertDigit('*');
            };
            var buttonDiv2 = view.FindViewById<Button>(Resource.Id.button_div2);
            buttonDiv2.Click += (a, b) =>
            {
                ViewModelLocator.SharedLocator.Function.InsertDigit('/');
            };
            var buttonAdd = view.FindViewById<Button>(Resource.Id.button_add);
            buttonAdd.Click += (a, b) =>
            {
                ViewModelLocator.SharedLocator.Function.InsertDigit('+');
            };
            var buttonSub = view.FindViewById<Button>(Resource.Id.button_sub);
            buttonSub.Click += (a, b) =>
            {
                ViewModelLocator.SharedLocator.Function.InsertDigit('-');
            };

            // Property names are compared as strings. Renaming a view model property silently
            // stops the matching update here.
            ViewModelLocator.SharedLocator.Function.PropertyChanged += functionChanged = (s, e) =>
            {
                // The view model is read from the locator on each notification rather than taken
                // from the sender.
                var viewModel = ViewModelLocator.SharedLocator.Function;
                switch (e.PropertyName)
                {
                    // Either flag changing reruns UpdateSingleResult, which also resizes the
                    // keypad grid and the game's expression frame.
                    case "IsScientificResult":
                    case "IsResultVisible":
                        UpdateSingleResult();
                        break;
                    case "FormattedResultValue":
                        // Only the texts change here. Whether the exponent views are visible is
                        // left to UpdateSingleResult.
                        tvSingleResultValue.Text = viewModel.FormattedResultValue;
                        // A null exponent leaves the exponent text empty.
                        tvSingleResultExponent.Text = viewModel.Exponent?.ToString();
                        break;
                    case "IsComplexResult":
                        // A complex result removes the f/g/h tabs from the layout (Gone) and shows
                        // the Rectangular/Polar toggle in their place.
                        if(viewModel.IsComplexResult)
                        {
                            sgFn.Visibility = ViewStates.Gone;
                            sgComplexMode.Visibility = ViewStates.Visible;
                        }
                        else
                        {
                            // Invisible rather than Gone keeps the tab row's space, so the layout
                            // does not jump when switching between graph and non-graph modes.
                            sgFn.Visibility = viewModel.IsGraphMode ? ViewStates.Visible : ViewStates.Invisible;
                            // Outside a complex result, the toggle is removed, and the tabs follow
                            // the graph-mode rule.
                            sgComplexMode.Visibility = ViewStates.Gone;
                        }
                        // The complex-mode toggle is clickable only while a complex result is
                        // shown.
                        sgComplexMode.Clickable = viewModel.IsComplexResult;
                        break;
                    case "SelectedMode":
                        var mode = viewModel.SelectedMode;
                        // The tabs are clickable and visible only in graph modes. Outside them
                        // they stay Invisible, so their space is kept.
                        sgFn.Clickable = viewModel.IsGraphMode;
                        sgFn.Visibility = viewModel.IsGraphMode ? ViewStates.Visible : ViewStates.Invisible;

                        // UpdateMode then adjusts the variable keys, their tint and the captions,
                        // and checks the f tab.
                        UpdateMode(mode);
                        break;
                    default:
                        break;
                }
            };

            // This is registered with this fragment as recipient. "ShowResults" currently triggers
            // no action.
            Messenger.Default.Register<NotificationMessage<ResultsTableViewModel>>(this, msg =>
            {
                // Only the notification text is inspected; the message's content is not read.
                var notify = msg.Notification;
                switch (notify)
                {
                    case "ShowResults":
                        break;
                }
            });

            // The initial state is applied once after all views are bound, since the property
            // handlers only fire on later changes.
            UpdateSingleResult();
            UpdateExpressionFrame();
            // Besides the keys and captions, this also moves the mode spinner to the current mode
            // and checks the f tab.
            UpdateMode(ViewModelLocator.SharedLocator.Function.SelectedMode);

            return view;
        }

        public override void OnDestroyView()
        {
            // The shared view models and the messenger outlive this view; a view created again
            // subscribes anew.
            ViewModelLocator.SharedLocator.Mode.SelectionChanged -= modeSelectionChanged;
            ViewModelLocator.SharedLocator.Function.PropertyChanged -= functionChanged;
            // Unregister(this) drops every messenger registration made with this fragment as
            // recipient, including the one for results-table messages.
            Messenger.Default.Unregister(this);
            base.OnDestroyView();
        }

        /// <summary>
        /// Opens a sub-menu by animating the sub-menu row's layout weight from 0 and fading in both
        /// the panel and the overlay. The weight is 22 for trigonometry, 16 for variables and
        /// operators, and 8 otherwise.
        /// </summary>
        void OpenSubMenu(SubMenu subMenu)
        {
            // Example: Variables sets the weight to 16, so the row grows from 0 to 16 over 30 ms.
            // Sigma, or any panel without a special case, uses 8.
            float weight = 8;
            if(subMenu == SubMenu.Trigonometrical)
            {
                weight = 22;
            } else if(subMenu == SubMenu.Variables || subMenu == SubMenu.Operators)
            {
                weight = 16;
            }
            // Stored so CloseSubMenu can animate back down from the same weight.
            currentSubViewWeight = weight;

            // A panel that is already open is hidden at once, without animation, so two panels
            // never overlap.
            if (lastSubView != null)
            {
                // Alpha and Gone are set together, so the old panel neither shows nor takes up
                // space in the row.
                lastSubView.Alpha = 0;
                lastSubView.Visibility = ViewStates.Gone;
            }

            // Maps the enum to one of the panel fields bound in OnCreateView.
            var subView = GetSubView(subMenu);

            // The panel starts fully transparent and is faded in by the second animator.
            subView.Alpha = 0;
            subView.Visibility = ViewStates.Visible;

            var weightAnimation = ValueAnimator.OfFloat(0, weight);
            // Both animators run for 30 ms with a linear interpolator and are started back to
            // back, so the growth and the fade run together.
            weightAnimation.SetDuration(30);
            weightAnimation.SetInterpolator(new LinearInterpolator());
            weightAnimation.Update += (s, e) =>
            {
                ((LinearLayout.LayoutParams)gridSubMenu.LayoutParameters).Weight = (float)e.Animation.AnimatedValue;
                // The weight is changed in place on the existing LayoutParams. RequestLayout is
                // needed so the parent LinearLayout measures again with the new weight.
                gridSubMenu.RequestLayout();
            };
            weightAnimation.Start();

            var fadeAnimation = ValueAnimator.OfFloat(0, 1);
            fadeAnimation.SetDuration(30);
            fadeAnimation.SetInterpolator(new LinearInterpolator());
            fadeAnimation.Update += (s, e) =>
            {
                subView.Alpha = (float)e.Animation.AnimatedValue;
                // The overlay fades with the same value as the panel, so both reach full opacity
                // together.
                gridDisableView.Alpha = (float)e.Animation.AnimatedValue;
            };
            // The overlay is made visible before it fades in. Its click handler closes the
            // sub-menu, so taps outside the panel dismiss it.
            gridDisableView.Visibility = ViewStates.Visible;
            // Alpha is reset to 0 right after the overlay becomes visible, so its first frame
            // starts transparent and matches the animator's start value.
            gridDisableView.Alpha = 0;
            fadeAnimation.Start();

            // Remembered for CloseSubMenu's fade and for hiding this panel at the next
            // OpenSubMenu.
            lastSubView = subView;
        }

        /// <summary>
        /// Reverses OpenSubMenu: the row weight shrinks from the stored value to 0 while the last
        /// opened panel fades out.
        /// </summary>
        void CloseSubMenu()
        {
            // Starts from the weight OpenSubMenu stored. Before any panel has been opened, this is
            // the field's initial 8.
            var weightAnimation = ValueAnimator.OfFloat(currentSubViewWeight, 0);
            weightAnimation.SetDuration(30);
            weightAnimation.SetInterpolator(new LinearInterpolator());
            weightAnimation.Update += (s, e) =>
            {
                ((LinearLayout.LayoutParams)gridSubMenu.LayoutParameters).Weight = (float)e.Animation.AnimatedValue;
                gridSubMenu.RequestLayout();
            };
            // The row shrinks and the panel fades over the same 30 ms, mirroring the opening pair
            // of animators.
            weightAnimation.Start();

            var fadeAnimation = ValueAnimator.OfFloat(1, 0);
            fadeAnimation.SetDuration(30);
            fadeAnimation.SetInterpolator(new LinearInterpolator());
            fadeAnimation.Update += (s, e) =>
            {
                // The panel faded here stays Visible at alpha 0 after the animation; the next
                // OpenSubMenu sets it to Gone.
                lastSubView.Alpha = (float)e.Animation.AnimatedValue;
                gridDisableView.Alpha = (float)e.Animation.AnimatedValue;
            };
            fadeAnimation.AnimationStart += (a, b) =>
            {
                // At the start the overlay is forced visible and opaque, so the fade always begins
                // from 1, even when the overlay was already hidden.
                gridDisableView.Visibility = ViewStates.Visible;
                gridDisableView.Alpha = 1;
            };
            // At the end the overlay is made invisible and transparent so it stops intercepting
            // taps on the keypad.
            fadeAnimation.AnimationEnd += (a, b) =>
            {
                gridDisableView.Visibility = ViewStates.Invisible;
                gridDisableView.Alpha = 0;
            };
            fadeAnimation.Start();
        }

        /// <summary>
        /// Maps a sub-menu to its panel. A value without a case yields null.
        /// </summary>
        View GetSubView(SubMenu subMenu)
        {
            View subView = null;
            switch (subMenu)
            {
                case SubMenu.Trigonometrical:
                    subView = gridTrigonometrical;
                    break;
                case SubMenu.ComplexNumbers:
                    subView = gridComplex;
                    break;
                case SubMenu.MatrixAndVectors:
                    subView = gridMatrixAndVectors;
                    break;
                case SubMenu.Sigma:
                    subView = gridSigma;
                    break;
                case SubMenu.Variables:
                    subView = gridVariables;
                    break;
                case SubMenu.Logarithmic:
                    subView = gridLogarithmic;
                    break;
                case SubMenu.Rounding:
                    subView = gridRounding;
                    break;
                case SubMenu.Operators:
                    subView = gridOperators;
                    break;
                default:
                    break;
            }
            return subView;
        }

        /// <summary>
        /// Opens the matrix size editor in the child container, with a title chosen by its type.
        /// Save passes columns and rows to the callback and then hides the editor. Cancel only
        /// hides it.
        /// </summary>
        void ShowMatrix(MatrixDelegate callback, MatrixType matrixType)
        {
            var fragmentMatrix = new MatrixFragment();
            fragmentMatrix.Type = matrixType;
            // A type without a case leaves Title at the fragment's default.
            switch (matrixType)
            {
                case MatrixType.Inverse:
                    fragmentMatrix.Title = "Inversed Matrix";
                    break;
                case MatrixType.Transpose:
                    fragmentMatrix.Title = "Transposed Matrix";
                    break;
                case MatrixType.Matrix:
                    fragmentMatrix.Title = "Matrix";
                    break;
                default:
                    break;
            }
            fragmentMatrix.Cancel += (s, e) =>
            {
                HideChildView();
            };
            fragmentMatrix.Save += (s, e) =>
            {
                // The callback runs before the container fades out, so the insertion happens at
                // once. A null callback is skipped, and the editor still hides.
                callback?.Invoke(fragmentMatrix.Columns, fragmentMatrix.Rows);
                HideChildView();
            };

            // Replace ensures only one child editor lives in the container at a time.
            var transaction = ChildFragmentManager.BeginTransaction();
            // Commit schedules the transaction on the main thread rather than applying it at once,
            // while the fade in ShowChildView starts right away.
            transaction.Replace(Resource.Id.fv_ChildViewContainer, fragmentMatrix);
            transaction.Commit();

            ShowChildView();
        }

        /// <summary>
        /// Fades the child container in over 70 ms and hides the number grid when the fade starts.
        /// </summary>
        void ShowChildView()
        {
            // AnimationStart hides the grid and shows the container at alpha 0 before the first
            // update, so no frame shows both, and none shows a stale alpha.
            var animation = ValueAnimator.OfFloat(0, 1);
            animation.SetDuration(70);
            animation.SetInterpolator(new LinearInterpolator());
            animation.AnimationStart += (a, b) =>
            {
                gridNumberView.Visibility = ViewStates.Invisible;
                childViewContainer.Visibility = ViewStates.Visible;
                childViewContainer.Alpha = 0;
            };
            animation.AnimationEnd += (a, b) =>
            {
                // The end handler pins alpha at exactly 1, whatever value the last update
                // delivered.
                childViewContainer.Alpha = 1;
            };
            animation.Update += (s, e) =>
            {
                childViewContainer.Alpha = (float)e.Animation.AnimatedValue;
            };
            animation.Start();
        }

        /// <summary>
        /// Fades the child container out. The number grid is shown again only when the fade ends.
        /// </summary>
        void HideChildView()
        {
            // There is no AnimationStart handler here, because the container is already visible
            // and the fade runs from full opacity.
            var animation = ValueAnimator.OfFloat(1, 0);
            animation.SetDuration(70);
            animation.SetInterpolator(new LinearInterpolator());
            animation.AnimationEnd += (a, b) =>
            {
                gridNumberView.Visibility = ViewStates.Visible;
                childViewContainer.Alpha = 0;
                // Invisible rather than Gone keeps the container's layout space, and the grid
                // reappears only at this point, after the fade has finished.
                childViewContainer.Visibility = ViewStates.Invisible;
            };
            animation.Update += (s, e) =>
            {
                childViewContainer.Alpha = (float)e.Animation.AnimatedValue;
            };
            animation.Start();
        }

        /// <summary>
        /// Same flow as ShowMatrix, but for a single vector size.
        /// </summary>
        void ShowVector(VectorDelegate callback)
        {
            // A new VectorFragment is created on each call, and its Size is read only when Save
            // fires.
            var fragmentVector = new VectorFragment();
            fragmentVector.Title = "Vector";
            fragmentVector.Cancel += (s, e) =>
            {
                HideChildView();
            };
            fragmentVector.Save += (s, e) =>
            {
                callback?.Invoke(fragmentVector.Size);
                HideChildView();
            };

            var transaction = ChildFragmentManager.BeginTransaction();
            transaction.Replace(Resource.Id.fv_ChildViewContainer, fragmentVector);
            transaction.Commit();

            // The number grid is hidden before the fade begins. ShowChildView hides it again on
            // animation start.
            gridNumberView.Visibility = ViewStates.Invisible;
            ShowChildView();
        }

        /// <summary>
        /// Reuses the vector size editor to pick how many conditions to insert.
        /// </summary>
        void ShowCondition(VectorDelegate callback)
        {
            // Same editor type and flow as ShowVector; only the title and the callback differ.
            var viewConditions = new VectorFragment();
            viewConditions.Title = "Conditions";
            viewConditions.Cancel += (s, e) =>
            {
                HideChildView();
            };
            viewConditions.Save += (s, e) =>
            {
                callback?.Invoke(viewConditions.Size);
                HideChildView();
            };

            var transaction = ChildFragmentManager.BeginTransaction();
            transaction.Replace(Resource.Id.fv_ChildViewContainer, viewConditions);
            transaction.Commit();

            gridNumberView.Visibility = ViewStates.Invisible;
            ShowChildView();
        }

        /// <summary>
        /// The constants fragment is created once and kept. Its Hide and Add handlers are attached
        /// only then, so later calls keep the callback from the first call.
        /// </summary>
        void ShowConstants(ConstantDelegate callback)
        {
            if (constantsView == null)
            {
                constantsView = new ConstantsFragment();
                constantsView.Hide += (s, e) =>
                {
                    HideChildView();
                };
                // Add does not close the editor; only Hide does, so several constants can be
                // inserted during one visit.
                constantsView.Add += (s, e) =>
                {
                    callback?.Invoke(e.Constant);
                };
            }

            var transaction = ChildFragmentManager.BeginTransaction();
            // The cached instance is put into the container by Replace each time, which removes
            // whichever editor was there before.
            transaction.Replace(Resource.Id.fv_ChildViewContainer, constantsView);
            transaction.Commit();

            gridNumberView.Visibility = ViewStates.Invisible;
            ShowChildView();
        }

        /// <summary>
        /// Shows a simple alert with an OK button that only dismisses the dialog.
        /// </summary>
        void ShowMessage(string message)
        {
            var alert = new AlertDialog.Builder(Activity);
            var dialog = alert.Create();
            // The message is set on the built dialog. The OK handler's empty body leaves dismissal
            // to the dialog button itself.
            dialog.SetMessage(message);
            dialog.SetButton("OK", (c, ev) =>
            {
            });
            dialog.Show();
        }

        /// <summary>
        /// Validates f, g and h for the current mode. In Calculator mode it computes or solves the
        /// expression. In plotting modes it saves the expressions and raises Hide.
        /// </summary>
        void Save()
        {
            var viewModel = ViewModelLocator.SharedLocator.Function;
            IExpression exprF, exprG, exprH;

            // Validate returns the parsed f, g and h through out parameters. Any of them may be
            // null, which the complex check below allows for.
            if (!viewModel.Validate(out exprF, out exprG, out exprH, viewModel.SelectedMode))
            {
                // Invalid input stops here with an alert; nothing is saved or computed.
                ShowMessage(AppResources.InvalidExpression);
                return;
            }

            // Calculator mode never raises Hide, so results stay on this screen.
            if (viewModel.SelectedMode == CalculatorMode.Calculator)
            {
                // The multiple-results path decides by result type. Scalars, booleans and complex
                // values open the results table, arrays are solved, and any other type is
                // rejected.
                if (viewModel.HasMultipleResults())
                {
                    // The previous result is cleared so a stale value is not shown while solving.
                    viewModel.ResultValue = null;
                    // GetResultType picks the branch. Example: double[] runs the solver, while any
                    // type other than double, bool, Complex or double[] falls through to the
                    // InvalidExpressionResult alert.
                    var type = viewModel.GetResultType();
                    if (type == typeof(double) || type == typeof(bool) || type == typeof(Complex))
                    {
                        ShowResults();
                    }
                    else if (type == typeof(double[]))
                    {
                        // The variable is read before the asynchronous solve, so the formatting
                        // below labels the roots with it.
                        var variable = viewModel.GetSolveVariable();
                        // The continuation is scheduled on the synchronization context captured
                        // here, the UI thread that ran the click, so it may set view model values
                        // and show dialogs.
                        viewModel.SolveAsync().ContinueWith(t =>
                        {
                            // A cancelled or faulted solve, or a null result array, shows the
                            // generic error. An empty array means no solution.
                            if (t.IsCompleted && !t.IsCanceled && !t.IsFaulted && t.Result != null)
                            {
                                // Roots are formatted by count. Example: [] gives NotSolvable, and
                                // [3] gives one formatted value. [1.41421, -1.41421] both round to
                                // 1.4142 in magnitude, so one ± value of 1.41421 is shown; [1, 2]
                                // opens the table.
                                var results = t.Result;
                                if (results.Length == 0) viewModel.ResultValue = AppResources.NotSolvable;
                                else if (results.Length == 1) viewModel.ResultValue = FormatHelper.GetFormattedValue(results[0], variable);
                                else if (results.Length == 2 && Math.Abs(Math.Round(results[0], 4)) == Math.Abs(Math.Round(results[1], 4))) viewModel.ResultValue = FormatHelper.GetFormattedValueWithPlusMinus(Math.Abs(results[0]), variable);
                                else
                                {
                                    // Two roots of different magnitude, or three or more roots,
                                    // open the results table with the raw array.
                                    ShowResults(t.Result, variable);
                                }
                            }
                            else
                            {
                                ShowMessage(AppResources.Error);
                            }
                        }, TaskScheduler.FromCurrentSynchronizationContext());
                    }
                    else
                    {
                        ShowMessage(AppResources.InvalidExpressionResult);
                    }
                }
                else
                {
                    // A single result is computed asynchronously and shown through the view
                    // model's property notifications.
                    viewModel.CalculateAsync();
                }
            }
            else
            {
                // Complex numbers are plotted only in Cart2D. Any other plotting mode rejects an
                // expression in which any of f, g or h contains a complex number.
                var hasComplex = (exprF != null && exprF.Contains<ComplexNumber>()) || (exprG != null && exprG.Contains<ComplexNumber>()) || (exprH != null && exprH.Contains<ComplexNumber>());
                // Example: an f that contains a complex number is rejected in Cart3D, but in
                // Cart2D it passes on to the type check below.
                if (hasComplex && viewModel.SelectedMode != CalculatorMode.Cart2D)
                {
                    ShowMessage(AppResources.NotSupportedComplex);
                    return;
                }

                // Only scalar, boolean or complex results can be saved for plotting.
                var type = viewModel.GetResultType();
                // The same three result types as in Calculator mode are accepted. double[] and
                // every other type get the InvalidExpression alert.
                if (type == typeof(double) || type == typeof(bool) || type == typeof(Complex))
                {
                    // Saving uses the expressions returned by Validate for the selected mode, not
                    // a fresh parse.
                    viewModel.Save(exprF, exprG, exprH, viewModel.SelectedMode);
                    // Hide tells the host that saving finished and this screen can close.
                    Hide?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    ShowMessage(AppResources.InvalidExpression);
                }
            }
        }

        /// <summary>
        /// Without results, it re-parses f's text and builds a table from that expression. With
        /// results, it lists the given roots under the variable name, "X" by default.
        /// </summary>
        void ShowResults(double[] results = null, string variable = "X")
        {
            ResultsTableViewModel resultsViewModel = null;
            if (results == null)
            {
                var viewModel = ViewModelLocator.SharedLocator.Function;

                // The expression is turned back into text and parsed again with a new Processor,
                // so the table works from a fresh parse of f's text rather than the object the
                // view model holds.
                var text = viewModel.ExpressionF?.ToString();
                // Blank text or a parse failure leaves resultsViewModel null, and the fragment is
                // still opened with it.
                if(!string.IsNullOrWhiteSpace(text))
                {
                    try
                    {
                        var parser = new xFunc.Maths.Processor();
                        var expr = parser.Parse(text);

                        // The current angle measurement is passed along with the parsed
                        // expression.
                        resultsViewModel = new ResultsTableViewModel(expr, viewModel.Measurement);
                    }
                    catch (Exception) { }
                }
            }
            else
            {
                // Roots from the solver path are listed under the given variable. The default "X"
                // applies when ShowResults is called without one.
                resultsViewModel = new ResultsTableViewModel(results, variable);
            }

            // A new ResultsFragment is created on each call, and its Hide handler fades the
            // container out.
            var childView = new ResultsFragment(resultsViewModel);
            childView.Hide += (s, e) =>
            {
                HideChildView();
            };
            var transaction = ChildFragmentManager.BeginTransaction();
            transaction.Replace(Resource.Id.fv_ChildViewContainer, childView);
            transaction.Commit();
            // Same hand-off as the other editors: replace the child, hide the grid, fade the
            // container in.
            gridNumberView.Visibility = ViewStates.Invisible;
            ShowChildView();
        }

        /// <summary>
        /// The base-10 multiplier and exponent views appear only when a result is visible and is in
        /// scientific form.
        /// </summary>
        void UpdateSingleResult()
        {
            var viewModel = ViewModelLocator.SharedLocator.Function;

            // The three scientific-notation views share one condition. Example: a visible result
            // that is not scientific shows only the value text and the row.
            tvSingleResultBase10.Visibility = (viewModel.IsResultVisible && viewModel.IsScientificResult) ? ViewStates.Visible : ViewStates.Gone;
            tvSingleResultBaseMul.Visibility = (viewModel.IsResultVisible && viewModel.IsScientificResult) ? ViewStates.Visible : ViewStates.Gone;
            tvSingleResultExponent.Visibility = (viewModel.IsResultVisible && viewModel.IsScientificResult) ? ViewStates.Visible : ViewStates.Gone;

            tvSingleResultValue.Visibility = viewModel.IsResultVisible ? ViewStates.Visible : ViewStates.Gone;
            // The row itself depends on IsResultVisible alone.
            gridSingleResult.Visibility = viewModel.IsResultVisible ? ViewStates.Visible : ViewStates.Gone;

            // The weight drops from 31 to 25 when a result is shown, so the result row can take
            // space from the expression area. Keep these values in step with the ratios in
            // UpdateExpressionFrame.
            gridContainer.LayoutParameters = new LinearLayout.LayoutParams(gridContainer.LayoutParameters)
            {
                Weight = viewModel.IsResultVisible ? 25 : 31
            };

            // refresh the expressioncontainer frame
            UpdateExpressionFrame();
        }

        /// <summary>
        /// Recomputes where the game draws the expression, resets scale and scroll, redraws, and
        /// refocuses the expression.
        /// </summary>
        public void UpdateExpressionFrame()
        {
            // On tablets the expression frame width is capped at 440 dp. On phones it uses the
            // full display width. A margin of 8 dp is removed on each side.
            var maxWidth = DeviceHelper.IsTablet(Activity) ? DeviceHelper.ConvertDpToPixel(Activity, 440) : DeviceHelper.GetDisplayWidth(Activity);

            // The full display height, including the title bar, is the starting point; the title
            // bar height is subtracted below.
            var height = DeviceHelper.GetDisplayHeight(Activity);

            // Width example: a 1080 px phone display and an 8 dp margin that converts to 24 px
            // give a frame 1080 - 48 = 1032 px wide, starting at x = 24.
            var margin = DeviceHelper.ConvertDpToPixel(Activity, 8);
            var marginTop = Resources.GetDimensionPixelSize(Resource.Dimension.title_bar_height);
            var heightSpace = height - marginTop;

            // Scale is reset to 1 before the new frame is set, so no earlier scale carries over
            // into the new layout.
            Graph3DGame.Current.ExpressionScale = 1.0f;
            // Worked example: display height 1920 px and title bar 100 px give 1820 px of space.
            // The frame starts at 100 + 0.07 * 1820 = 227 px and is 0.25 * 1820 = 455 px tall when
            // a result is visible, or 564 px when none is. The 0.25 and 0.31 ratios track the 25
            // and 31 layout weights in UpdateSingleResult.
            Graph3DGame.Current.ExpressionFrame = new System.Drawing.Rectangle(margin, (int)(marginTop + heightSpace * 0.07), maxWidth - margin * 2, (int)(heightSpace * (ViewModelLocator.SharedLocator.Function.IsResultVisible ? 0.25 : 0.31)));
            // The scroll offset is reset because the previous offset may not fit the new frame
            // size.
            Graph3DGame.Current.ExpressionContainer.ResetScrollOffset();
            // Invalidate asks the container to redraw with the new frame and the reset offset.
            Graph3DGame.Current.ExpressionContainer.Invalidate();

            // When an expression exists, it is refocused after the reset; when none exists, the
            // null check skips the call.
            Graph3DGame.Current.ExpressionContainer.Expression?.Focus(true, false);
        }
        
        /// <summary>
        /// Updates key icons, enabled keys and tab captions for the mode's variables. Modes without
        /// a third function blank and disable h.
        /// </summary>
        void UpdateMode(CalculatorMode mode)
        {
            // The mode enum value is used directly as the spinner position, so the spinner items
            // must come from GetModes in enum order.
            spinnerMode.SetSelection((int)mode);
            // Param2D and Vector2D disable h; every other mode has it.
            radioH.Enabled = true;

            switch (mode)
            {
                // Calculator leaves the tab captions and h's visibility as they were. It enables X
                // and Y, but not Z.
                case CalculatorMode.Calculator:
                    cmdX.SetImageResource(Resource.Drawable.icon_x);
                    cmdY.SetImageResource(Resource.Drawable.icon_y);
                    cmdY.Enabled = true;
                    cmdZ.Enabled = false;
                    break;
                case CalculatorMode.Cart2D:
                    cmdX.SetImageResource(Resource.Drawable.icon_x);
                    cmdY.SetImageResource(Resource.Drawable.icon_y);
                    cmdY.Enabled = false;
                    cmdZ.Enabled = false;
                    // Cart2D has a single variable, so the Y and Z keys are disabled.
                    radioF.Text = "f(x)";
                    radioG.Text = "g(x)";
                    radioH.Text = "h(x)";
                    break;
                // Cart3D and Contour2D share one setup with two variables and three functions.
                case CalculatorMode.Cart3D:
                case CalculatorMode.Contour2D:
                    cmdX.SetImageResource(Resource.Drawable.icon_x);
                    cmdY.SetImageResource(Resource.Drawable.icon_y);
                    cmdY.Enabled = true;
                    cmdZ.Enabled = false;
                    radioF.Text = "f(x,y)";
                    radioG.Text = "g(x,y)";
                    radioH.Text = "h(x,y)";
                    radioH.Visibility = ViewStates.Visible;
                    break;
                // Vector2D blanks the h caption and disables that tab, leaving two components.
                case CalculatorMode.Vector2D:
                    cmdX.SetImageResource(Resource.Drawable.icon_x);
                    cmdY.SetImageResource(Resource.Drawable.icon_y);
                    cmdY.Enabled = true;
                    cmdZ.Enabled = false;
                    radioF.Text = "Fx(x,y)";
                    radioG.Text = "Fy(x,y)";
                    radioH.Text = "";
                    radioH.Enabled = false;
                    break;
                // Vector3D is one of only two modes that enable Z; the other is Implicit3D.
                case CalculatorMode.Vector3D:
                    cmdX.SetImageResource(Resource.Drawable.icon_x);
                    cmdY.SetImageResource(Resource.Drawable.icon_y);
                    cmdY.Enabled = true;
                    cmdZ.Enabled = true;
                    radioF.Text = "Fx(x,y,z)";
                    radioG.Text = "Fy(x,y,z)";
                    radioH.Text = "Fz(x,y,z)";
                    radioH.Visibility = ViewStates.Visible;
                    radioH.Enabled = true;
                    break;
                case CalculatorMode.Implicit2D:
                    cmdX.SetImageResource(Resource.Drawable.icon_x);
                    cmdY.SetImageResource(Resource.Drawable.icon_y);
                    cmdY.Enabled = true;
                    cmdZ.Enabled = false;
                    radioF.Text = "F(x,y)";
                    radioG.Text = "G(x,y)";
                    radioH.Text = "H(x,y)";
                    radioH.Visibility = ViewStates.Visible;
                    radioH.Enabled = true;
                    break;
                case CalculatorMode.Implicit3D:
                    cmdX.SetImageResource(Resource.Drawable.icon_x);
                    cmdY.SetImageResource(Resource.Drawable.icon_y);
                    cmdY.Enabled = true;
                    cmdZ.Enabled = true;
                    radioF.Text = "F(x,y,z)";
                    radioG.Text = "G(x,y,z)";
                    radioH.Text = "H(x,y,z)";
                    radioH.Visibility = ViewStates.Visible;
                    radioH.Enabled = true;
                    break;
                // Param2D swaps the X and Y icons to u and v, matching the letters those keys
                // insert in parametric modes.
                case CalculatorMode.Param2D:
                    cmdX.SetImageResource(Resource.Drawable.icon_u);
                    cmdY.SetImageResource(Resource.Drawable.icon_v);
                    // Param2D uses only u, so the V key is disabled.
                    cmdY.Enabled = false;
                    cmdZ.Enabled = false;
                    radioF.Text = "x(u)";
                    radioG.Text = "y(u)";
                    radioH.Text = string.Empty;
                    radioH.Enabled = false;
                    break;
                case CalculatorMode.Param3D:
                    cmdX.SetImageResource(Resource.Drawable.icon_u);
                    cmdY.SetImageResource(Resource.Drawable.icon_v);
                    cmdY.Enabled = true;
                    cmdZ.Enabled = false;
                    radioF.Text = "x(u,v)";
                    radioG.Text = "y(u,v)";
                    radioH.Text = "z(u,v)";
                    radioH.Visibility = ViewStates.Visible;
                    radioH.Enabled = true;
                    break;
                // Polar and Sphere show θ and φ on the X and Y keys, matching the letters their
                // click handlers insert in these modes.
                case CalculatorMode.Polar:
                    cmdY.SetImageResource(Resource.Drawable.icon_phi);
                    cmdX.SetImageResource(Resource.Drawable.icon_theta);
                    // Polar uses only θ, so the φ key is disabled.
                    cmdY.Enabled = false;
                    cmdZ.Enabled = false;
                    radioF.Text = "f(θ)";
                    radioG.Text = "g(θ)";
                    radioH.Text = "h(θ)";
                    radioH.Visibility = ViewStates.Visible;
                    radioH.Enabled = true;
                    break;
                case CalculatorMode.Sphere:
                    cmdY.SetImageResource(Resource.Drawable.icon_phi);
                    cmdX.SetImageResource(Resource.Drawable.icon_theta);
                    cmdY.Enabled = true;
                    cmdZ.Enabled = false;
                    radioF.Text = "f(θ,φ)";
                    radioG.Text = "g(θ,φ)";
                    radioH.Text = "h(θ,φ)";
                    radioH.Visibility = ViewStates.Visible;
                    radioH.Enabled = true;
                    break;
                // Any other mode keeps whatever key states and captions the previous mode set;
                // only the shared steps around the switch still run.
                default:
                    break;
            }
            // Every mode change resets the tab to f. This raises CheckedChange, which sets
            // SelectedExpressionIndex back to 0.
            radioF.Checked = true;

            // Disabled variable keys are tinted gray, and enabled ones white.
            cmdX.SetColorFilter(cmdX.Enabled ? Color.White : Color.Gray);
            cmdY.SetColorFilter(cmdY.Enabled ? Color.White : Color.Gray);
            cmdZ.SetColorFilter(cmdZ.Enabled ? Color.White : Color.Gray);
        }
    }
}

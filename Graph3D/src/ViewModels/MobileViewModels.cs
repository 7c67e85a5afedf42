/*
 * Holds the view models for the bindings. ResultsTableViewModel turns either an expression
 * evaluated over its base class's rows, or a plain array of results, into a list of table cells.
 * ViewModelLocator is a lazily created singleton: its constructor registers the view models with
 * SimpleIoc.Default, and each property resolves its view model from that container on every read.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System.Collections.Generic;
using xFunc.Maths.Expressions;
using System;
using GalaSoft.MvvmLight.Ioc;
using CommonServiceLocator;
using xFunc.Maths;
using GalaSoft.MvvmLight.Messaging;

namespace Graph3D.ViewModels
{
    public class InfoViewModel
    {
        public void ShowPurchaseMessage()
        {
        }
    }

    public class ResultsTableViewModel : ResultViewModel
    {
        /// <summary>
        /// The row count, row values and result strings all come from ResultViewModel. With several
        /// input parameters each cell holds an (x, y) pair and its result; otherwise it holds a
        /// single x and its result.
        /// </summary>
        public ResultsTableViewModel(IExpression exp, AngleMeasurement measurement)
            : base(exp, measurement)
        {
            var list = new List<ResultTableViewCell>();

            if (HasMultipleInputParameters())
            {
                int rows = GetRowCount();
                for (int i = 0; i < rows; i++)
                {
                    var point = GetRow(i);
                    double x = point.Item1;
                    double y = point.Item2;

                    string result = GetResult(x, y);

                    list.Add(new ResultTableViewCell(x, y, result));
                }
            }
            else
            {
                int rows = GetRowCount();
                for (int i = 0; i < rows; i++)
                {
                    double x = GetXForRow(i);
                    string result = GetResult(x);

                    list.Add(new ResultTableViewCell(x, result));
                }
            }
            ItemsSource = list;
        }

        /// <summary>
        /// Cells carry only FormattedX: the variable name, the subscripted 1-based position, then
        /// the formatted value. An empty array gives an empty list, and a null array throws when
        /// the foreach starts.
        /// </summary>
        public ResultsTableViewModel(double[] results, string variable = "X")
        {
            if (variable == null)
                throw new ArgumentNullException("variable");

            var list = new List<ResultTableViewCell>();

            int i = 1;
            foreach (var result in results)
            {
                list.Add(new ResultTableViewCell
                {
                    FormattedX = variable + FormatHelper.GetSubscriptString(i.ToString()) + GetFormattedValue(result)
                });
                i++;
            }

            ItemsSource = list;
        }

        public IEnumerable<ResultTableViewCell> ItemsSource { get; set; }
    }

    /// <summary>
    /// This class contains static references to all the view models in the
    /// application and provides an entry point for the bindings.
    /// </summary>
    public class ViewModelLocator
    {
        /// <summary>
        /// Created on the first read of SharedLocator and reused afterwards.
        /// </summary>
        private static ViewModelLocator locator;

        /// <summary>
        /// The constructor is private, so the registrations below run only through SharedLocator.
        /// Reading any instance property therefore implies that they have already happened.
        /// </summary>
        private ViewModelLocator()
        {
            ServiceLocator.SetLocatorProvider(() => SimpleIoc.Default);

            SimpleIoc.Default.Register<MainViewModel>();
            SimpleIoc.Default.Register<InfoViewModel>();

            SimpleIoc.Default.Register<FunctionViewModel>();
            SimpleIoc.Default.Register<OpenViewModel>();
            SimpleIoc.Default.Register<SaveViewModel>();

            // The mode view model is built from FunctionViewModel's Mode, cast to int, at the
            // moment this factory runs.
            SimpleIoc.Default.Register(() =>
            {
                var functionVM = SimpleIoc.Default.GetInstance<FunctionViewModel>();
                int value = (int)functionVM.Mode;
                return new ModeViewModel(value);
            });
            SimpleIoc.Default.Register<ColorsViewModel>();
            SimpleIoc.Default.Register<RangeViewModel>();
            SimpleIoc.Default.Register<ConstantViewModel>();
        }

        public static ViewModelLocator SharedLocator
        {
            // Creates the locator only when the field is still null, then returns the stored
            // instance.
            get { return locator = locator ?? new ViewModelLocator(); }
        }

        public MainViewModel Main
        {
            get { return SimpleIoc.Default.GetInstance<MainViewModel>(); }
        }

        public InfoViewModel Info
        {
            get { return SimpleIoc.Default.GetInstance<InfoViewModel>(); }
        }

        public FunctionViewModel Function
        {
            get { return SimpleIoc.Default.GetInstance<FunctionViewModel>(); }
        }

        public OpenViewModel Open
        {
            get { return SimpleIoc.Default.GetInstance<OpenViewModel>(); }
        }

        public SaveViewModel Save
        {
            get { return SimpleIoc.Default.GetInstance<SaveViewModel>(); }
        }

        public ModeViewModel Mode
        {
            get { return SimpleIoc.Default.GetInstance<ModeViewModel>(); }
        }

        public ColorsViewModel Colors
        {
            get { return SimpleIoc.Default.GetInstance<ColorsViewModel>(); }
        }

        public RangeViewModel Range
        {
            get { return SimpleIoc.Default.GetInstance<RangeViewModel>(); }
        }

        public ConstantViewModel Constant
        {
            get { return SimpleIoc.Default.GetInstance<ConstantViewModel>(); }
        }

        public FunctionsViewModel Functions
        {
            get { return SimpleIoc.Default.GetInstance<FunctionsViewModel>(); }
        }

        public RulesViewModel Rules
        {
            get { return SimpleIoc.Default.GetInstance<RulesViewModel>(); }
        }
    }
}

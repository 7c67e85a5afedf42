/*
 * Holds the plotting ranges edited in the UI. X, Y and Z are half-widths chosen by index from a
 * fixed table. U and V are parameter ranges kept separately for function slots 0, 1 and 2, with
 * SelectedIndex choosing which slot RangeU and RangeV expose. Setters write their values to
 * Settings.Current and raise PropertyChanged for every dependent display property. The view model
 * listens to the shared function view model, so a Mode change reloads U and V from settings and
 * refreshes every bound property. AutoRange is pushed to the running game and turns off Z editing.
 */
using System;
using System.Linq.Expressions;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using xFunc.Maths.Expressions;

namespace Graph3D.ViewModels
{
    public class RangeViewModel : ViewModelBase
    {
        private int rangeXIndex;
        private int rangeYIndex;
        private int rangeZIndex;

        /// <summary>
        /// Slot 0 uses the F fields, slot 1 the G fields and slot 2 the H fields, in RangeU, RangeV
        /// and the GetRange…ForIndex methods.
        /// </summary>
        private Range rangeU_F;
        private Range rangeU_G;
        private Range rangeU_H;

        private Range rangeV_F;
        private Range rangeV_G;
        private Range rangeV_H;

        private int selectedIndex;
        /// <summary>
        /// Read from settings once, when the view model is built.
        /// </summary>
        private bool autoRange = Settings.Current.AutoRange;

        private FunctionViewModel functionVM;

        /// <summary>
        /// The Mode handler is never detached, so it lives as long as the shared function view
        /// model does.
        /// </summary>
        public RangeViewModel()
        {
            functionVM = ViewModelLocator.SharedLocator.Function;

            // Update the ranges when mode is changed
            functionVM.PropertyChanged += (sender, e) =>
            {
                switch (e.PropertyName)
                {
                    case nameof(functionVM.Mode):
                        LoadRanges();
                        RangesChanged();
                        RaisePropertyChanged(nameof(IsPolarMode));
                        break;
                }
            };

            // A stored value missing from the table maps to index 0, which is ±1.
            rangeXIndex = GetRangeIndex(Settings.Current.RangeX);
            rangeYIndex = GetRangeIndex(Settings.Current.RangeY);
            rangeZIndex = GetRangeIndex(Settings.Current.RangeZ);

            Default = new RelayCommand(() => DefaultRanges());

            LoadRanges();
        }

        public RelayCommand Default { get; private set; }

        public bool IsPolarMode
        {
            get
            {
                return functionVM.Mode == CalculatorMode.Polar || functionVM.Mode == CalculatorMode.Sphere;
            }
        }

        /// <summary>
        /// Changing the slot changes what RangeU and RangeV return, so all their derived properties
        /// are notified. Nothing is written to settings here.
        /// </summary>
        public int SelectedIndex
        {
            get
            {
                return selectedIndex;
            }
            set
            {
                if (selectedIndex != value)
                {
                    selectedIndex = value;
                    RaisePropertyChanged(nameof(SelectedIndex));

                    RaisePropertyChanged(nameof(RangeU));
                    RaisePropertyChanged(nameof(RangeUUpperValue));
                    RaisePropertyChanged(nameof(RangeULowerValue));
                    RaisePropertyChanged(nameof(RangeUText));
                    RaisePropertyChanged(nameof(RangeV));
                    RaisePropertyChanged(nameof(RangeVUpperValue));
                    RaisePropertyChanged(nameof(RangeVLowerValue));
                    RaisePropertyChanged(nameof(RangeVText));
                }
            }
        }

        public bool AutoRange
        {
            get
            {
                return autoRange;
            }
            set
            {
				// Pushed to the game, when one runs, and raised on every set, even when unchanged.
				autoRange = value;

				if (Graph3DGame.Current != null)
					Graph3DGame.Current.AutoZRange = value;

                RaisePropertyChanged(nameof(AutoRange));
                RaisePropertyChanged(nameof(IsRangeZEnabled));
            }
        }

        /// <summary>
        /// Persists the mapped value, not the index. For example, index 5 stores RangeX = 10.
        /// </summary>
        public int RangeXIndex
        {
            get
            {
                return rangeXIndex;
            }
            set
            {
                if (rangeXIndex != value)
                {
                    rangeXIndex = value;
                    RaisePropertyChanged(nameof(RangeXIndex));

                    RaisePropertyChanged(nameof(RangeXValue));
                    RaisePropertyChanged(nameof(RangeXText));

                    Settings.Current.RangeX = RangeXValue;
                }
            }
        }

        public int RangeYIndex
        {
            get
            {
                return rangeYIndex;
            }
            set
            {
                if (rangeYIndex != value)
                {
                    rangeYIndex = value;
                    RaisePropertyChanged(nameof(RangeYIndex));

                    RaisePropertyChanged(nameof(RangeYValue));
                    RaisePropertyChanged(nameof(RangeYText));

                    Settings.Current.RangeY = RangeYValue;
                }
            }
        }

        public int RangeZIndex
        {
            get
            {
                return rangeZIndex;
            }
            set
            {
                if (rangeZIndex != value)
                {
                    rangeZIndex = value;
                    RaisePropertyChanged(nameof(RangeZIndex));

                    RaisePropertyChanged(nameof(RangeZValue));
                    RaisePropertyChanged(nameof(RangeZText));

                    // When auto range is on, Z changes affect only the UI and are not saved.
                    if (!AutoRange)
                    {
                        Settings.Current.RangeZ = RangeZValue;
                    }
                }
            }
        }

        public bool IsRangeZEnabled
        {
            get
            {
                return !AutoRange;
            }
        }

        /// <summary>
        /// The checked cast truncates a fractional From toward zero and throws OverflowException
        /// outside the int range. The setter ignores a lower bound equal to the upper one, then
        /// builds a new Range typed by the current mode.
        /// </summary>
        public int RangeULowerValue
        {
            get
            {
				return checked((int)RangeU.From);
            }
            set
            {
                if (value != checked((int)RangeU.From))
                {
                    if (value == RangeUUpperValue) return;
					RangeU = new Range(value, RangeU.To, (FunctionType)ViewModelLocator.SharedLocator.Function.Mode);
                }
            }
        }

        /// <summary>
        /// Mirrors RangeULowerValue: a new upper bound equal to the lower one is ignored.
        /// </summary>
        public int RangeUUpperValue
        {
            get
            {
				return checked((int)RangeU.To);
            }
            set
            {
                if (value != checked((int)RangeU.To))
                {
                    if (value == RangeULowerValue) return;
					RangeU = new Range(RangeU.From, value, (FunctionType)ViewModelLocator.SharedLocator.Function.Mode);
                }
            }
        }

        /// <summary>
        /// Same rules as the U bounds, applied to RangeV.
        /// </summary>
        public int RangeVLowerValue
        {
            get
            {
				return checked((int)RangeV.From);
            }
            set
            {
                if (value != checked((int)RangeV.From))
                {
                    if (value == RangeVUpperValue) return;
					RangeV = new Range(value, RangeV.To, (FunctionType)ViewModelLocator.SharedLocator.Function.Mode);
                }
            }
        }

        public int RangeVUpperValue
        {
            get
            {
				return checked((int)RangeV.To);
            }
            set
            {
                if (value != checked((int)RangeV.To))
                {
                    if (value == RangeVLowerValue) return;
					RangeV = new Range(RangeV.From, value, (FunctionType)ViewModelLocator.SharedLocator.Function.Mode);
                }
            }
        }

        /// <summary>
        /// For a SelectedIndex outside 0–2, the getter returns Range.DefaultPolar and the setter
        /// stores nothing, yet it still raises the change notifications.
        /// </summary>
        public Range RangeU
        {
            get
            {
                switch (SelectedIndex)
                {
                    case 0:
                        return rangeU_F;
                    case 1:
                        return rangeU_G;
                    case 2:
                        return rangeU_H;
                }
                return Range.DefaultPolar;
            }
            set
            {
                switch (SelectedIndex)
                {
                    case 0:
                        rangeU_F = value;
                        Settings.Current.RangeF_U = value;
                        break;
                    case 1:
                        rangeU_G = value;
                        Settings.Current.RangeG_U = value;
                        break;
                    case 2:
                        rangeU_H = value;
                        Settings.Current.RangeH_U = value;
                        break;
                }

                RaisePropertyChanged(nameof(RangeU));
                RaisePropertyChanged(nameof(RangeUText));
                RaisePropertyChanged(nameof(RangeULowerValue));
                RaisePropertyChanged(nameof(RangeUUpperValue));
            }
        }

        /// <summary>
        /// Same slot mapping and fallback as RangeU, for the V parameter.
        /// </summary>
        public Range RangeV
        {
            get
            {
                switch (SelectedIndex)
                {
                    case 0:
                        return rangeV_F;
                    case 1:
                        return rangeV_G;
                    case 2:
                        return rangeV_H;
                }
                return Range.DefaultPolar;
            }
            set
            {
                switch (SelectedIndex)
                {
                    case 0:
                        rangeV_F = value;
                        Settings.Current.RangeF_V = value;
                        break;
                    case 1:
                        rangeV_G = value;
                        Settings.Current.RangeG_V = value;
                        break;
                    case 2:
                        rangeV_H = value;
                        Settings.Current.RangeH_V = value;
                        break;
                }

                RaisePropertyChanged(nameof(RangeV));
                RaisePropertyChanged(nameof(RangeVText));
                RaisePropertyChanged(nameof(RangeVLowerValue));
                RaisePropertyChanged(nameof(RangeVUpperValue));
            }
        }

        /// <summary>
        /// Shown as a symmetric bound, for example "± 10".
        /// </summary>
        public string RangeXText
        {
            get
            {
                return "± " + RangeXValue;
            }
        }

        public string RangeYText
        {
            get
            {
                return "± " + RangeYValue;
            }
        }

        public string RangeZText
        {
            get
            {
                return "± " + RangeZValue;
            }
        }

        public string RangeUText
        {
            get
            {
                return FormatRange(RangeU, IsPolarMode);
            }
        }

        public string RangeVText
        {
            get
            {
                return FormatRange(RangeV, IsPolarMode);
            }
        }


        public int RangeXValue
        {
            get
            {
                return GetRange(RangeXIndex);
            }
        }

        public int RangeYValue
        {
            get
            {
                return GetRange(RangeYIndex);
            }
        }

        public int RangeZValue
        {
            get
            {
                return GetRange(RangeZIndex);
            }
        }

        public void SetRangeF(Range rangeU, Range rangeV)
        {
            rangeU_F = rangeU;
            rangeV_F = rangeV;
        }

        public void SetRangeG(Range rangeU, Range rangeV)
        {
            rangeU_G = rangeU;
            rangeV_G = rangeV;
        }

        public void SetRangeH(Range rangeU, Range rangeV)
        {
            rangeU_H = rangeU;
            rangeV_H = rangeV;
        }

        /// <summary>
        /// In polar mode, bounds are shown as multiples of π: 0 → "0", 1 → "π", and anything else
        /// as the truncated integer followed by π. So 0..2 gives "[0;2π]". Otherwise, bounds with
        /// equal magnitude give "± " plus To, so -5..5 gives "± 5", and other bounds give "[-2;8]"
        /// style text.
        /// </summary>
        public string FormatRange(Range range, bool polarMode)
        {
            if (polarMode)
            {
                string text = "[";
                if (range.From == 0)
                    text += "0";
                else if (range.From == 1)
                    text += "π";
                else
					checked
					{
						text += (int)range.From + "π";
					}
                text += ";";
                if (range.To == 0)
                    text += "0";
                else if (range.To == 1)
                    text += "π";
                else
					checked
					{
						text += (int)range.To + "π";
					}
                text += "]";

                return text;
            }

            if (Math.Abs(range.From) == Math.Abs(range.To))
            {
				return "± " + checked((int)range.To);
            }

			checked
			{
				return "["
				+ (int)range.From
				+ ";"
				+ (int)range.To
				+ "]";
			}
        }

        /// <summary>
        /// Overwrites all six U/V fields from settings without raising notifications, so callers
        /// follow it with RangesChanged.
        /// </summary>
        public void LoadRanges()
        {
            rangeU_F = Settings.Current.RangeF_U;
            rangeU_G = Settings.Current.RangeG_U;
            rangeU_H = Settings.Current.RangeH_U;
            rangeV_F = Settings.Current.RangeF_V;
            rangeV_G = Settings.Current.RangeG_V;
            rangeV_H = Settings.Current.RangeH_V;
        }

        /// <summary>
        /// X and Y reset to ±5 and Z to ±10, then auto range turns on. Z is set before AutoRange,
        /// so its default is still saved when auto range was off. U/V defaults are written to
        /// settings too.
        /// </summary>
        public void DefaultRanges()
        {
            RangeXIndex = GetRangeIndex(5);
            RangeYIndex = GetRangeIndex(5);
            RangeZIndex = GetRangeIndex(10);

            AutoRange = true;

            // Assigning the fields directly skips the RangeU/RangeV setters, so settings and
            // notifications are handled explicitly below.
            rangeU_F = Range.DefaultPolar;
            rangeV_F = Range.DefaultPolar;
            rangeU_G = Range.DefaultPolar;
            rangeV_G = Range.DefaultPolar;
            rangeU_H = Range.DefaultPolar;
            rangeV_H = Range.DefaultPolar;
            Settings.Current.RangeF_U = Settings.Current.RangeF_V = Settings.Current.RangeG_U = Settings.Current.RangeG_V = Settings.Current.RangeH_U = Settings.Current.RangeH_V = Range.DefaultPolar;

            // Update the UI
            RaisePropertyChanged<Range>(() => RangeU);
            RaisePropertyChanged<Range>(() => RangeV);
            RaisePropertyChanged(() => RangeULowerValue);
            RaisePropertyChanged(() => RangeUUpperValue);
            RaisePropertyChanged(() => RangeUText);
            RaisePropertyChanged(() => RangeVLowerValue);
            RaisePropertyChanged(() => RangeVUpperValue);
            RaisePropertyChanged(() => RangeVText);
        }

        /// <summary>
        /// Notifies every bound property, for use after the fields were replaced without going
        /// through their setters.
        /// </summary>
        public void RangesChanged()
        {
            RaisePropertyChanged(nameof(RangeXIndex));
            RaisePropertyChanged(nameof(RangeYIndex));
            RaisePropertyChanged(nameof(RangeZIndex));

            RaisePropertyChanged(nameof(RangeXValue));
            RaisePropertyChanged(nameof(RangeYValue));
            RaisePropertyChanged(nameof(RangeZValue));

            RaisePropertyChanged(nameof(RangeU));
            RaisePropertyChanged(nameof(RangeV));
            RaisePropertyChanged(nameof(RangeULowerValue));
            RaisePropertyChanged(nameof(RangeUUpperValue));
            RaisePropertyChanged(nameof(RangeVLowerValue));
            RaisePropertyChanged(nameof(RangeVUpperValue));

            RaisePropertyChanged(nameof(RangeXText));
            RaisePropertyChanged(nameof(RangeYText));
            RaisePropertyChanged(nameof(RangeZText));

            RaisePropertyChanged(nameof(RangeUText));
            RaisePropertyChanged(nameof(RangeVText));

            RaisePropertyChanged(nameof(AutoRange));
            RaisePropertyChanged(nameof(IsRangeZEnabled));
        }

		/// <summary>
		/// Takes the larger magnitude of min and max and returns the first step above it. For
		/// example, min -3 and max 7 give m = 7, so 20. A magnitude of 1000 or more, or NaN (every
		/// comparison is false), gives 10000.
		/// </summary>
		public int GetAutoRange(float min, float max)
		{
		    int range = 1;
            float m = Math.Max(Math.Abs(min), Math.Abs(max));

		    if (m < 0.5)      range = 1;
		    else if (m < 1)   range = 5;
		    else if (m < 5)   range = 10;
		    else if (m < 10)  range = 20;
		    else if (m < 20)  range = 50;
		    else if (m < 50)  range = 100;
		    else if (m < 100) range = 500;
		    else if (m < 500) range = 1000;
		    else if (m < 1000) range = 5000;
		    else   range = 10000;

		    return range;
		}

        /// <summary>
        /// Maps table indices 0–11 to 1, 2, 3, 4, 5, 10, 20, 50, 100, 200, 500, 1000. Any other
        /// index is returned unchanged, so 12 gives 12.
        /// </summary>
        public int GetRange(int value)
        {
            if (value == 0)           value = 1;
            else if (value == 1)      value = 2;
            else if (value == 2)      value = 3;
            else if (value == 3)      value = 4;
            else if (value == 4)      value = 5;
            else if (value == 5)      value = 10;
            else if (value == 6)      value = 20;
            else if (value == 7)      value = 50;
            else if (value == 8)      value = 100;
            else if (value == 9)      value = 200;
            else if (value == 10)     value = 500;
            else if (value == 11)     value = 1000;
            return value;
        }

        /// <summary>
        /// Inverse of GetRange for the twelve table values, so GetRange(GetRangeIndex(50)) is 50.
        /// An unlisted value such as 7 maps to index 0.
        /// </summary>
        public int GetRangeIndex(int value)
        {
            var index = 0;
            if (value == 1)          index = 0;
            else if (value == 2)     index = 1;
            else if (value == 3)     index = 2;
            else if (value == 4)     index = 3;
            else if (value == 5)     index = 4;
            else if (value == 10)    index = 5;
            else if (value == 20)    index = 6;
            else if (value == 50)    index = 7;
            else if (value == 100)   index = 8;
            else if (value == 200)   index = 9;
            else if (value == 500)   index = 10;
            else if (value == 1000)  index = 11;
            return index;
        }

        /// <summary>
        /// Unlike the RangeU getter, an index outside 0–2 throws ArgumentOutOfRangeException here
        /// instead of falling back.
        /// </summary>
        public Range GetRangeUForIndex(int index)
        {
            switch (index)
            {
                case 0:
                    return rangeU_F;
                case 1:
                    return rangeU_G;
                case 2:
                    return rangeU_H;
            }

            throw new ArgumentOutOfRangeException();
        }
        
        public Range GetRangeVForIndex(int index)
        {
            switch (index)
            {
                case 0:
                    return rangeV_F;
                case 1:
                    return rangeV_G;
                case 2:
                    return rangeV_H;
            }

            throw new ArgumentOutOfRangeException();
        }

        /// <summary>
        /// Rebuilds the selected slot's U range from its integer-truncated bounds with the current
        /// mode type, then saves it through the RangeU setter.
        /// </summary>
        public void UpdateRangeU()
        {
			RangeU = new Range(RangeULowerValue, RangeUUpperValue, (FunctionType)ViewModelLocator.SharedLocator.Function.Mode);
        }

        /// <summary>
        /// Same as UpdateRangeU, for the V range.
        /// </summary>
        public void UpdateRangeV()
        {
			RangeV = new Range(RangeVLowerValue, RangeVUpperValue, (FunctionType)ViewModelLocator.SharedLocator.Function.Mode);
        }
    }
}

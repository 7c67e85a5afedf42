// Stand-in for Android.Widget: the widgets and adapters the app uses, keeping their state and
// raising their events as Android does (a checked radio unchecks its group's others, setting
// Progress raises ProgressChanged, a spinner reports its selection once laid out), with
// Perform... methods through which the host acts as a finger.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.Host;
using Android.Text;
using Android.Views;
using Android.Views.InputMethods;

namespace Android.Widget
{
    public class TextView : View
    {
        string text = string.Empty;

        public TextView(Context context) : base(context)
        {
        }

        public string Text
        {
            get => text;
            set
            {
                text = value ?? string.Empty;
                TextChanged?.Invoke(this, new TextChangedEventArgs(text));
            }
        }

        /// <summary>
        /// Both directions go through plain text here, so spans and styling are lost, unlike
        /// Android, where TextFormatted keeps the styled text it was given.
        /// </summary>
        public Java.Lang.ICharSequence TextFormatted
        {
            get => new SpannableString(text);
            set => Text = value?.ToString();
        }

        public Typeface Typeface { get; set; }

        public Color TextColor { get; private set; }

        public void SetTextColor(Color color)
        {
            TextColor = color;
        }

        public event EventHandler<TextChangedEventArgs> TextChanged;

        public event EventHandler<EditorActionEventArgs> EditorAction;

        /// <summary>The keyboard's action key (e.g. Done); returns whether a handler took it.</summary>
        public bool OnEditorAction(ImeAction actionId)
        {
            var args = new EditorActionEventArgs(actionId);
            EditorAction?.Invoke(this, args);
            return args.Handled;
        }

        public class EditorActionEventArgs : EventArgs
        {
            public EditorActionEventArgs(ImeAction actionId)
            {
                ActionId = actionId;
            }

            public ImeAction ActionId { get; }

            public bool Handled { get; set; }
        }
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context)
        {
            Clickable = true;
        }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context)
        {
            Clickable = true;
        }
    }

    public class CompoundButton : Button
    {
        bool isChecked;

        public CompoundButton(Context context) : base(context)
        {
        }

        /// <summary>A change raises CheckedChange (and tells the radio group); setting the same value raises nothing.</summary>
        public bool Checked
        {
            get => isChecked;
            set
            {
                if (isChecked == value)
                {
                    return;
                }
                isChecked = value;
                CheckedChange?.Invoke(this, new CheckedChangeEventArgs(value));
                (Parent as RadioGroup)?.ChildChecked(this);
            }
        }

        public event EventHandler<CheckedChangeEventArgs> CheckedChange;

        /// <summary>Toggles, then raises Click.</summary>
        public override bool PerformClick()
        {
            if (!Enabled || !Clickable)
            {
                return false;
            }
            Toggle();
            return base.PerformClick();
        }

        internal virtual void Toggle() => Checked = !Checked;

        public class CheckedChangeEventArgs : EventArgs
        {
            public CheckedChangeEventArgs(bool isChecked)
            {
                IsChecked = isChecked;
            }

            public bool IsChecked { get; }
        }
    }

    public class Switch : CompoundButton
    {
        public Switch(Context context) : base(context)
        {
        }
    }

    /// <summary>A tap only checks it; in a RadioGroup checking it unchecks the others.</summary>
    public class RadioButton : CompoundButton
    {
        public RadioButton(Context context) : base(context)
        {
        }

        internal override void Toggle()
        {
            Checked = true;
        }
    }

    public class ImageView : View
    {
        public ImageView(Context context) : base(context)
        {
        }

        public int ImageResource { get; private set; }

        public Color? ColorFilter { get; private set; }

        public Android.Content.Res.ColorStateList ImageTintList { get; set; }

        /// <summary>
        /// Only the id is recorded and no drawable is loaded, unlike Android, which resolves and
        /// shows the image and throws for an unknown resource.
        /// </summary>
        public void SetImageResource(int resId)
        {
            ImageResource = resId;
        }

        public void SetColorFilter(Color color)
        {
            ColorFilter = color;
        }
    }

    public class ImageButton : ImageView
    {
        public ImageButton(Context context) : base(context)
        {
            Clickable = true;
        }
    }

    public class Space : View
    {
        public Space(Context context) : base(context)
        {
        }
    }

    public class FrameLayout : ViewGroup
    {
        public FrameLayout(Context context) : base(context)
        {
        }

        internal override ViewGroup.LayoutParams OwnParams(ViewGroup.LayoutParams source) => source as LayoutParams ?? new LayoutParams(source);

        public new class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height)
            {
            }

            public LayoutParams(ViewGroup.LayoutParams source) : base(source)
            {
            }
        }
    }

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context)
        {
        }

        internal override ViewGroup.LayoutParams OwnParams(ViewGroup.LayoutParams source) => source as LayoutParams ?? new LayoutParams(source);

        public new class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height)
            {
            }

            public LayoutParams(int width, int height, float weight) : base(width, height)
            {
                Weight = weight;
            }

            public LayoutParams(ViewGroup.LayoutParams source) : base(source)
            {
                Weight = (source as LayoutParams)?.Weight ?? 0f;
            }

            public float Weight { get; set; }
        }
    }

    public class RelativeLayout : ViewGroup
    {
        public RelativeLayout(Context context) : base(context)
        {
        }

        internal override ViewGroup.LayoutParams OwnParams(ViewGroup.LayoutParams source) => source as LayoutParams ?? new LayoutParams(source);

        public new class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height)
            {
            }

            public LayoutParams(ViewGroup.LayoutParams source) : base(source)
            {
            }
        }
    }

    public class GridLayout : ViewGroup
    {
        public GridLayout(Context context) : base(context)
        {
        }
    }

    public class TableLayout : LinearLayout
    {
        public TableLayout(Context context) : base(context)
        {
        }
    }

    public class TableRow : LinearLayout
    {
        public TableRow(Context context) : base(context)
        {
        }
    }

    /// <summary>Keeps at most one of its RadioButton children checked.</summary>
    public class RadioGroup : LinearLayout
    {
        public RadioGroup(Context context) : base(context)
        {
        }

        public int CheckedRadioButtonId { get; private set; } = -1;

        public event EventHandler<CheckedChangeEventArgs> CheckedChange;

        public override void AddView(View child, ViewGroup.LayoutParams layoutParams)
        {
            base.AddView(child, layoutParams);
            if (child is RadioButton radio && radio.Checked)
            {
                ChildChecked(radio);
            }
        }

        internal void ChildChecked(CompoundButton button)
        {
            if (!button.Checked)
            {
                if (CheckedRadioButtonId == button.Id)
                {
                    CheckedRadioButtonId = -1;
                }
                return;
            }
            CheckedRadioButtonId = button.Id;
            foreach (var other in Children.OfType<RadioButton>().Where(r => r != button && r.Checked).ToList())
            {
                other.Checked = false;
            }
            CheckedChange?.Invoke(this, new CheckedChangeEventArgs(button.Id));
        }

        public class CheckedChangeEventArgs : EventArgs
        {
            public CheckedChangeEventArgs(int checkedId)
            {
                CheckedId = checkedId;
            }

            public int CheckedId { get; }
        }
    }

    public class ProgressBar : View
    {
        int progress;
        int max = 100;

        public ProgressBar(Context context) : base(context)
        {
        }

        public int Max
        {
            get => max;
            set
            {
                max = Math.Max(0, value);
                if (progress > max)
                {
                    SetProgress(max, false);
                }
            }
        }

        /// <summary>Clamped to 0..Max; a change raises ProgressChanged on a SeekBar.</summary>
        public int Progress
        {
            get => progress;
            set => SetProgress(value, false);
        }

        internal void SetProgress(int value, bool fromUser)
        {
            value = Math.Max(0, Math.Min(max, value));
            if (value != progress)
            {
                progress = value;
                OnProgressChanged(fromUser);
            }
        }

        internal virtual void OnProgressChanged(bool fromUser)
        {
        }
    }

    public class SeekBar : ProgressBar
    {
        public SeekBar(Context context) : base(context)
        {
        }

        public event EventHandler<ProgressChangedEventArgs> ProgressChanged;

        /// <summary>A finger moving the thumb to this value.</summary>
        public void PerformProgressChange(int progress)
        {
            if (Enabled)
            {
                SetProgress(progress, true);
            }
        }

        internal override void OnProgressChanged(bool fromUser) => ProgressChanged?.Invoke(this, new ProgressChangedEventArgs(this, Progress, fromUser));

        public class ProgressChangedEventArgs : EventArgs
        {
            public ProgressChangedEventArgs(SeekBar seekBar, int progress, bool fromUser)
            {
                SeekBar = seekBar;
                Progress = progress;
                FromUser = fromUser;
            }

            public SeekBar SeekBar { get; }

            public int Progress { get; }

            public bool FromUser { get; }
        }
    }

    /// <summary>Setting Value raises nothing; a finger's change (PerformValueChange) raises ValueChanged.</summary>
    public class NumberPicker : LinearLayout
    {
        int minValue;
        int maxValue;
        int value;

        public NumberPicker(Context context) : base(context)
        {
        }

        public int MinValue
        {
            get => minValue;
            set
            {
                // Negative limits are accepted here, unlike Android, whose setMinValue and
                // setMaxValue throw IllegalArgumentException for a value below 0.
                minValue = value;
                maxValue = Math.Max(maxValue, value);
                this.value = Math.Max(this.value, value);
            }
        }

        public int MaxValue
        {
            get => maxValue;
            set
            {
                maxValue = value;
                minValue = Math.Min(minValue, value);
                this.value = Math.Min(this.value, value);
            }
        }

        public int Value
        {
            get => value;
            set => this.value = Math.Max(minValue, Math.Min(maxValue, value));
        }

        public event EventHandler<ValueChangeEventArgs> ValueChanged;

        public void PerformValueChange(int newValue)
        {
            int old = value;
            Value = newValue;
            if (Enabled && value != old)
            {
                ValueChanged?.Invoke(this, new ValueChangeEventArgs(this, old, value));
            }
        }

        public class ValueChangeEventArgs : EventArgs
        {
            public ValueChangeEventArgs(NumberPicker picker, int oldVal, int newVal)
            {
                Picker = picker;
                OldVal = oldVal;
                NewVal = newVal;
            }

            public NumberPicker Picker { get; }

            public int OldVal { get; }

            public int NewVal { get; }
        }
    }

    public interface IAdapter
    {
        int Count { get; }

        Java.Lang.Object GetItem(int position);

        long GetItemId(int position);

        View GetView(int position, View convertView, ViewGroup parent);
    }

    public interface IListAdapter : IAdapter
    {
    }

    public interface ISpinnerAdapter : IAdapter
    {
        View GetDropDownView(int position, View convertView, ViewGroup parent);
    }

    public abstract class BaseAdapter : Java.Lang.Object, IListAdapter, ISpinnerAdapter
    {
        public abstract int Count { get; }

        public abstract Java.Lang.Object GetItem(int position);

        public abstract long GetItemId(int position);

        public abstract View GetView(int position, View convertView, ViewGroup parent);

        public virtual View GetDropDownView(int position, View convertView, ViewGroup parent) => GetView(position, convertView, parent);

        /// <summary>Lists showing this adapter take their rows again.</summary>
        public void NotifyDataSetChanged() => DataSetChanged?.Invoke(this, EventArgs.Empty);

        internal event EventHandler DataSetChanged;
    }

    public abstract class BaseAdapter<T> : BaseAdapter
    {
        public abstract T this[int position] { get; }

        public override Java.Lang.Object GetItem(int position) => this[position] as Java.Lang.Object;
    }

    /// <summary>Rows of the framework's one-line layouts: a TextView with the item's text.</summary>
    public class ArrayAdapter<T> : BaseAdapter<T>
    {
        readonly Context context;
        readonly IList<T> items;

        /// <summary>
        /// The resource id is ignored and rows are always plain TextViews built in GetView, unlike
        /// Android, which inflates that layout for each row.
        /// </summary>
        public ArrayAdapter(Context context, int textViewResourceId, T[] objects)
        {
            this.context = context;
            items = objects;
        }

        public override int Count => items.Count;

        public override T this[int position] => items[position];

        public override long GetItemId(int position) => position;

        /// <summary>
        /// The empty body means drop-down rows come from GetView, unlike Android, where this
        /// resource sets the layout of the drop-down rows.
        /// </summary>
        public void SetDropDownViewResource(int resource)
        {
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            var view = convertView as TextView ?? new TextView(context);
            view.Text = items[position]?.ToString();
            return view;
        }
    }

    public abstract class AdapterView : ViewGroup
    {
        protected AdapterView(Context context) : base(context)
        {
        }

        public class ItemClickEventArgs : EventArgs
        {
            public ItemClickEventArgs(AdapterView parent, View view, int position, long id)
            {
                Parent = parent;
                View = view;
                Position = position;
                Id = id;
            }

            public AdapterView Parent { get; }

            public View View { get; }

            public int Position { get; }

            public long Id { get; }
        }

        public class ItemSelectedEventArgs : ItemClickEventArgs
        {
            public ItemSelectedEventArgs(AdapterView parent, View view, int position, long id) : base(parent, view, position, id)
            {
            }
        }
    }

    /// <summary>Its rows are its children, taken from the adapter (GetView) when it is set, changed or invalidated.</summary>
    public class ListView : AdapterView
    {
        IListAdapter adapter;

        public ListView(Context context) : base(context)
        {
        }

        public IListAdapter Adapter
        {
            get => adapter;
            set
            {
                if (adapter is BaseAdapter old)
                {
                    old.DataSetChanged -= OnDataSetChanged;
                }
                adapter = value;
                if (adapter is BaseAdapter added)
                {
                    added.DataSetChanged += OnDataSetChanged;
                }
                RemoveAllViews();
                InvalidateViews();
            }
        }

        public event EventHandler<ItemClickEventArgs> ItemClick;

        void OnDataSetChanged(object sender, EventArgs e) => InvalidateViews();

        /// <summary>Binds every row again, handing the old row views back as convertView.</summary>
        public void InvalidateViews()
        {
            var old = Children.ToList();
            RemoveAllViews();
            // A child is built for every item, whatever the list's size, unlike Android's
            // ListView, which creates only the rows that fit on screen and recycles them while
            // scrolling.
            for (int i = 0; adapter != null && i < adapter.Count; i++)
            {
                AddView(adapter.GetView(i, i < old.Count ? old[i] : null, this));
            }
        }

        /// <summary>A finger's tap on row N.</summary>
        public bool PerformItemClick(int position)
        {
            if (!Enabled || adapter == null || position < 0 || position >= adapter.Count)
            {
                return false;
            }
            ItemClick?.Invoke(this, new ItemClickEventArgs(this, GetChildAt(position), position, adapter.GetItemId(position)));
            return true;
        }
    }

    /// <summary>
    /// Shows its selected row (GetView) as its child. Like Android it reports a selection through
    /// ItemSelected after the change, on the UI thread, once per new position.
    /// </summary>
    public class Spinner : AdapterView
    {
        ISpinnerAdapter adapter;
        int reported = -1;

        public Spinner(Context context) : base(context)
        {
        }

        public ISpinnerAdapter Adapter
        {
            get => adapter;
            set
            {
                adapter = value;
                reported = -1;
                SetSelection(adapter != null && adapter.Count > 0 ? 0 : -1);
            }
        }

        public int SelectedItemPosition { get; private set; } = -1;

        public event EventHandler<ItemSelectedEventArgs> ItemSelected;

        public void SetSelection(int position)
        {
            if (adapter == null || position < -1 || position >= adapter.Count)
            {
                return;
            }
            SelectedItemPosition = position;
            var row = position >= 0 ? adapter.GetView(position, GetChildAt(0), this) : null;
            if (row != GetChildAt(0))
            {
                RemoveAllViews();
                if (row != null)
                {
                    AddView(row);
                }
            }
            Device.Post(Report);
        }

        void Report()
        {
            if (SelectedItemPosition >= 0 && SelectedItemPosition != reported)
            {
                reported = SelectedItemPosition;
                ItemSelected?.Invoke(this, new ItemSelectedEventArgs(this, GetChildAt(0), reported, adapter.GetItemId(reported)));
            }
        }
    }

    /// <summary>Show prints the menu ("[menu] id: title | ..."); the host picks an item with PerformMenuItemClick.</summary>
    public class PopupMenu : Java.Lang.Object
    {
        public PopupMenu(Context context, View anchor)
        {
            Anchor = anchor;
        }

        public View Anchor { get; }

        public IMenu Menu { get; } = new Android.Views.Menu();

        public event EventHandler<MenuItemClickEventArgs> MenuItemClick;

        public void Show()
        {
            Device.Menu = this;
            var items = Enumerable.Range(0, Menu.Size()).Select(Menu.GetItem);
            Device.Print("[menu] " + string.Join(" | ", items.Select(i => (Device.IdName(i.ItemId) ?? i.ItemId.ToString()) + ": " + i.Title)));
        }

        public void Dismiss()
        {
            if (Device.Menu == this)
            {
                Device.Menu = null;
            }
        }

        /// <summary>Picks the item with this id; the menu closes.</summary>
        public bool PerformMenuItemClick(int itemId)
        {
            var item = Enumerable.Range(0, Menu.Size()).Select(Menu.GetItem).FirstOrDefault(i => i.ItemId == itemId);
            if (item == null)
            {
                return false;
            }
            Dismiss();
            MenuItemClick?.Invoke(this, new MenuItemClickEventArgs(item));
            return true;
        }

        public class MenuItemClickEventArgs : EventArgs
        {
            public MenuItemClickEventArgs(IMenuItem item)
            {
                Item = item;
            }

            public IMenuItem Item { get; }

            public bool Handled { get; set; } = true;
        }
    }
}

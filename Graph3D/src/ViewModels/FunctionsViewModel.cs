/*
 * Presents function items as list sections, one per category, with optional filtering by search
 * text. groupedItems and Sections are always rebuilt together, so section index n in Sections
 * matches group n in groupedItems. GetRowsInSection and GetRow read from the current grouping, so
 * their results change after each SearchText assignment.
 */
using System.Collections.Generic;
using System.Linq;
using GalaSoft.MvvmLight;
using Graph3D.Models;

namespace Graph3D.ViewModels
{
	public class FunctionsViewModel : ViewModelBase
	{
	    private IGrouping<string, FunctionItem>[] groupedItems;
	    private string searchText;

		public FunctionsViewModel(IReadOnlyList<FunctionItem> items)
		{
			Items = items;

			// GroupBy keeps categories in order of first appearance in items, which sets the
			// section order.
			groupedItems = items.GroupBy(g => g.Category).ToArray();
			Sections = groupedItems.Select(g => g.Key).ToArray();
		}

        public IReadOnlyList<FunctionItem> Items { get; set; }

        public string[] Sections { get; private set; }

        public int NumberOfSections
	    {
	        get { return Sections?.Length ?? 0; }
	    }
	    
	    public string SearchText
	    {
	        get
	        {
	            return searchText;
	        }
	        set
	        {
	            searchText = value;
	            // Null, empty or whitespace-only text restores the full grouping.
	            if (string.IsNullOrWhiteSpace(searchText))
	            {
                    groupedItems = Items.GroupBy(g => g.Category).ToArray();

                    Sections = groupedItems.Select(g => g.Key).ToArray();
	            }
                else
	            {
	                // Names are matched case-insensitively. Expressions are only searched for the
	                // lowercased text, so "Sin" matches an expression containing "sin" but not one
	                // containing "Sin". The setter raises no PropertyChanged.
	                groupedItems = Items.Where(i => (i.Name?.ToLower().Contains(searchText.ToLower()) ?? false)
                        || (i.Expression?.Contains(searchText.ToLower()) ?? false))
                        .GroupBy(g => g.Category).ToArray();

	                Sections = groupedItems.Select(g => g.Key).ToArray();
	            }
	        }
	    }

	    public int GetRowsInSection(int section)
	    {
	        return groupedItems[section].Count();
	    }

	    /// <summary>
	    /// Walks the group up to index. It returns null when index is past the group's end, while
	    /// an out-of-range section throws IndexOutOfRangeException.
	    /// </summary>
	    public FunctionItem GetRow(int index, int section)
	    {
	        var group = groupedItems[section];

	        var i = 0;
	        foreach (var item in group)
	        {
	            if (i == index)
	                return item;

	            ++i;
	        }

	        return null;
	    }
	}
}

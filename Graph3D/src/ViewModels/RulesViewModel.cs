/*
 * Wraps a read-only list of rule models for binding. The constructor throws ArgumentNullException
 * on null, so Rules is set on construction.
 */
using System;
using System.Collections.Generic;
using Graph3D.Models;
using GalaSoft.MvvmLight;

namespace Graph3D.ViewModels
{
	public class RulesViewModel
	{
		public RulesViewModel(IReadOnlyList<RuleModel> rules)
		{
			if (rules == null)
				throw new ArgumentNullException();

			Rules = rules;
		}

		public IReadOnlyList<RuleModel> Rules { get; private set; }
	}
}

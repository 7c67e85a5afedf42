/*
 * Plain data classes with settable properties and no logic. FunctionItem describes one function
 * together with its link, parameter list and examples. RuleModel attaches name, description and
 * image text to an xFunc DerivationRule.
 */
using System;
using xFunc.Maths.Analyzers;

namespace Graph3D.Models
{
    public class FunctionItem
    {
        public string Name { get; set; }

        public string Expression { get; set; }

        public string ShortName { get; set; }

        public string SubTitle { get; set; }

        public string Description { get; set; }

        public string Category { get; set; }

        public string ReturnType { get; set; }

        public string Result { get; set; }

        /// <summary>
        /// Nullable, so a missing value stays distinct from false.
        /// </summary>
        public bool? Details { get; set; }

        public Link Web { get; set; }

        /// <summary>
        /// Both arrays stay null until assigned, so readers must check them before iterating.
        /// </summary>
        public ExampleItem[] Examples { get; set; }

        public ParameterItem[] Parameters { get; set; }

        public string ExpressionImage { get; set; }

        public string DescriptionImage { get; set; }

        /// <summary>
        /// Nullable, unlike ExampleItem.ImageHeight, which reads 0 when never set.
        /// </summary>
        public int? ImageHeight { get; set; }
    }

    public class ParameterItem
    {
        public string Name { get; set; }

        public string Description { get; set; }

        public string Type { get; set; }

        public bool Optional { get; set; }
    }

    public class ExampleItem
    {
        public string Name { get; set; }

        public string Image { get; set; }

        public int ImageHeight { get; set; }
    }

    public class Link
    {
        public string Name { get; set; }

        public string Url { get; set; }
    }

    public class RuleModel
    {
        public string Name { get; set; }

        public string Description { get; set; }

        public string Image { get; set; }

        public DerivationRule Rule { get; set; }
    }
}

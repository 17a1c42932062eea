/*
 * Records errors and warnings for a named source/target pair and nests child records into a tree.
 * HasWarnings and HasErrors search the whole subtree. ToString renders nodes with tab indentation
 * by depth and drops subtrees that have nothing to report. GetErrors flattens the tree into single
 * lines, each prefixed with its ancestors' titles. Merge folds one record into another in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CrmToOnline.Processes
{
    public class DifferenceInformation
    {
        public string SourceName { get; }
        public string TargetName { get; }

        private readonly List<string> _errors = new List<string>();
        private readonly List<string> _warnings = new List<string>();

        private readonly List<DifferenceInformation> _children = new List<DifferenceInformation>();

        public DifferenceInformation(string sourceName, string targetName = null)
        {
            SourceName = sourceName;
            // A null target falls back to the source name, so titles show "Source-Target" only
            // when the two differ.
            TargetName = targetName ?? sourceName;
        }

        public void AddWarning(string s)
        {
            _warnings.Add(s);
        }

        public void AddError(string s)
        {
            _errors.Add(s);
        }

        public void AddChild(DifferenceInformation d)
        {
            _children.Add(d);
        }

        public bool HasWarnings()
        {
            return _warnings.Any() || _children.Any(c => c.HasWarnings());
        }

        public bool HasErrors()
        {
            return _errors.Any() || _children.Any(c => c.HasErrors());
        }

        public override string ToString() => ToString(0);

        public string ToString(int tab)
        {
            // Returning an empty string lets the parent's Where filter drop clean subtrees
            // entirely.
            if (!HasWarnings() && !HasErrors())
            {
                return string.Empty;
            }
            var spacing = new string('\t', tab);
            var text = SourceName;
            if (TargetName != SourceName)
            {
                text += "-" + TargetName;
            }
            var builder = new StringBuilder(spacing + text + ":" + Environment.NewLine);
            _errors.ForEach(s => builder.AppendLine($"{spacing}[Error] {s}"));
            _warnings.ForEach(s => builder.AppendLine($"{spacing}[Warning] {s}"));
            // Children are indented one tab deeper, so nesting depth equals tab count.
            _children
                .Select(c => c.ToString(tab + 1))
                .Where(s => s != string.Empty)
                .ToList()
                .ForEach(s => builder.Append(s));

            return builder.ToString();
        }

        /// <summary>
        /// Mutates and returns a. If both are null the result is null. The children appended from b
        /// are the same instances, not copies.
        /// </summary>
        public static DifferenceInformation Merge(DifferenceInformation a, DifferenceInformation b)
        {
            if (a == null)
            {
                return b;
            }

            if (b == null)
            {
                return a;
            }

            a._errors.AddRange(b._errors);
            a._warnings.AddRange(b._warnings);
            a._children.AddRange(b._children);

            return a;
        }

        public IEnumerable<string> GetErrors()
        {
            var title = SourceName;

            if (TargetName != SourceName)
            {
                title += "-" + TargetName;
            }

            // An "Organization" title becomes null and Trim then removes the leading space, so
            // "Organization [Error] x" is yielded as "[Error] x".
            if (title == "Organization")
            {
                title = null;
            }

            foreach (var error in _errors)
            {
                yield return $"{title} [Error] {error}".Trim();
            }
            foreach (var warning in _warnings)
            {
                yield return $"{title} [Warning] {warning}".Trim();
            }
            // Titles are prepended at each level, giving for example "A B [Error] x" for an error
            // two levels down.
            foreach (var childError in _children.SelectMany(child => child.GetErrors()))
            {
                yield return $"{title} {childError}".Trim();
            }
        }
    }
}

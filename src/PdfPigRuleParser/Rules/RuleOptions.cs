/*
 * Adds extra options with defaults to partial rule model classes, plus a helper that builds a
 * table coordinate from an edge name and a value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace PdfPigRuleParser.Rules
{
    public sealed partial class DetectionRule
    {
        public int Page { get; set; } = -1;
    }

    public sealed partial class ValueRule
    {
        public bool SplitRows { get; set; }
        public bool SplitTexts { get; set; }
        public int? Roles { get; set; }
        public bool Optional { get; set; }
    }

    public sealed partial class ItemRule
    {
        public int BlockOffset { get; set; } = -1;
        public string BlockRowMergeType { get; set; } = "LineMerge";
        public double BlockLineTolerance { get; set; } = 4.5;
        public int RequireAdjacentTable { get; set; } = -1;
        public bool ExclusionZone { get; set; }
    }

    public sealed partial class CoordinateRule
    {
        /// <summary>
        /// Sets only Edge and Value; every other property keeps its default. ValidateTables accepts
        /// only left, right, top or bottom as the edge.
        /// </summary>
        public static CoordinateRule Ratio(string edge, double value)
        {
            return new CoordinateRule { Edge = edge, Value = value };
        }
    }

    public sealed partial class FollowingDocumentRule
    {
        /// <summary>
        /// Starts as a new TextSelector, so it is non-null unless the JSON sets it to null.
        /// RuleJson.Read includes nulls, so an explicit null does replace it.
        /// </summary>
        public TextSelector Source { get; set; } = new TextSelector();
    }
}

namespace PdfPigRuleParser
{
    /// <summary>
    /// Options for parsing a single PDF. FileName/Password pertain to the PDF being parsed.
    /// </summary>
    public sealed class PdfRuleParseOptions
    {
        /// <summary>
        /// These values are used as given, and the byte arrays are cloned when ParseAsync starts.
        /// </summary>
        public string FileName { get; set; } = "document.pdf";
        public string Password { get; set; }
        public string RuleId { get; set; }
        public bool AllowAiGeneration { get; set; }
        public string UserInstructions { get; set; }
        /// <summary>
        /// When set, the rule must match this follow-up PDF, or AI must be allowed to extend the
        /// rule.
        /// </summary>
        public byte[] FollowingPdfBytes { get; set; }
        public string FollowingFileName { get; set; } = "following.pdf";
        public string FollowingPassword { get; set; }
    }
}

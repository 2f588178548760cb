/*
 * Holds parameterless static string accessors. Each result is fixed at compile time by nameof, so
 * the members share no state and can be called in any order.
 */
namespace Systems
{
    /// <summary>
    /// Accessor of strings the code keeps hidden. Nothing is decoded: each member answers its own
    /// name.
    /// </summary>
    internal static class az
    {
        /// <summary>
        /// nameof evaluates nothing at run time: kw() yields the two-letter text "kw". Renaming a
        /// member silently changes the string its callers receive.
        /// </summary>
        public static string kw() { return nameof(kw); }
        public static string kx() { return nameof(kx); }
        public static string ky() { return nameof(ky); }
        public static string kz() { return nameof(kz); }
        public static string la() { return nameof(la); }
        public static string lb() { return nameof(lb); }
        public static string lc() { return nameof(lc); }
        public static string ld() { return nameof(ld); }
        public static string se() { return nameof(se); }
        public static string sf() { return nameof(sf); }
        public static string sm() { return nameof(sm); }
        public static string sn() { return nameof(sn); }
        /// <summary>
        /// The Greek-letter members follow the same rule, so Σ() returns the non-ASCII text "Σ".
        /// </summary>
        public static string Σ() { return nameof(Σ); }
        public static string Τ() { return nameof(Τ); }
        public static string Υ() { return nameof(Υ); }
        public static string Φ() { return nameof(Φ); }
        public static string Χ() { return nameof(Χ); }
        public static string Ψ() { return nameof(Ψ); }
        public static string Ϊ() { return nameof(Ϊ); }
        public static string Ϋ() { return nameof(Ϋ); }
        public static string ψ() { return nameof(ψ); }
    }
}

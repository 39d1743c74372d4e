namespace Agilent.Cdf 
{
    //---------------------------------------------------------------------------
    /// <summary>
    /// 	This is a helper class for getting version/build information into your
    ///     assemblies. During the build process a build tool (e.g.
    ///     BuildTools\KeyGen\KeyGen.exe) fills in a string constants with
    ///     meaningful build information like a version string and a public key
    ///     string (a hexadecimal string encoding for the public key value from
    ///     an assembly's strong name). This string holds the public key that
    ///     can be used to fully qualify an assembly (see QualifiedAssemblySuffix).
    /// </summary>
    internal static class BuildInfo
    {
        /// <summary>
        ///     This string is the version information and build date and time.
        /// </summary>
        public const string VersionString = "4.2.18605.12006";

        /// <summary>
        /// Like every const here, this value is copied into each referencing assembly when it is
        /// compiled, so callers see a change only after they are rebuilt.
        /// </summary>
        public const string Configuration = "";

        /// <summary>
        /// These strings are compile-time literals. Assemblies that reference them keep their own
        /// copy of the text until they are recompiled, so edit them together with a full rebuild.
        /// </summary>
        public const string Company = @"Contoso Instruments, Inc.";
        /// <summary>
        /// The product name is a separate constant from the company name, so one can change without
        /// touching the other.
        /// </summary>
        public const string Product = @"Agilent Application Services";
        public const string Copyright = @"© Contoso Instruments, Inc. 2002-2014";

        /// <summary>
        ///     String encoding of public key value from an assembly's strong name.
        /// </summary>
        public const string PublicKeyString = @"002400000480000094000000060200000024000052534131000400000100010055EC267A0181512A09EB5A7AE847BDD5ED95332840E04594BC4F779A8EF8F2C974A3EAC4A782D0C71383CEAD1845C0A2D1251DB9180F83F8CB1C6D27E5C5FD6E0272288CC9A036B9C55DE614A201C6D9EBEE088E38965AFF890295647CA4C15A408BBC1CC55873A4BDA91471EA3FC41D1947ADA623C1241AD51F573F7765AED7";

        /// <summary>
        ///     This string is used to fully qualify an assembly. A common issue with
        ///     custom .NET resource formats \ types, the resource types are stored in
        ///     the format: "Namespace.ClassName, AssemblyName". However, this notation
        ///     causes the type to be looked up in the calling assembly, and not in the
        ///     assembly being examined (e.g. for method invoke operations.) The "fully
        ///     qualified" version of the name uses the assembly's public key to hone
        ///     in on the precise assembly to look up the type from:
        ///         "Namespace.ClassName, AssemblyName, PublicKey=002400000..."
        /// </summary>
        public const string QualifiedAssemblySuffix = @", PublicKey=002400000480000094000000060200000024000052534131000400000100010055EC267A0181512A09EB5A7AE847BDD5ED95332840E04594BC4F779A8EF8F2C974A3EAC4A782D0C71383CEAD1845C0A2D1251DB9180F83F8CB1C6D27E5C5FD6E0272288CC9A036B9C55DE614A201C6D9EBEE088E38965AFF890295647CA4C15A408BBC1CC55873A4BDA91471EA3FC41D1947ADA623C1241AD51F573F7765AED7";
    };

} // end namespace Agilent.Cdf

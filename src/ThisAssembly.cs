[System.CodeDom.Compiler.GeneratedCodeAttribute("Nerdbank.GitVersioning.Tasks", "3.5.107.25444")]
[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute()]
static class ThisAssembly {
    internal const string AssemblyInformationalVersion = "1.0.13+c45c650d48";

    internal const string AssemblyVersion = "1.0.0.0";

    internal const string AssemblyFileVersion = "1.0.13.50268";

    internal const string AssemblyName = "IntegrityCheckTool";

    internal const string AssemblyTitle = "IntegrityCheckTool";

    internal const string RootNamespace = "IntegrityCheckTool";

    internal const bool IsPublicRelease = true;

    internal const bool IsPrerelease = false;

    internal const string GitCommitId = "c45c650d4854c21ac65cae8127f929f42473d921";

    internal static readonly System.DateTime GitCommitDate = new System.DateTime(638759792140000000L, System.DateTimeKind.Utc);

    internal const string AssemblyConfiguration = "Release";
}

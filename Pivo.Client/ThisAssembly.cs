/// <summary>
/// Holds Git details as nested compile-time constants: working-tree state, repository, branch,
/// commit identifiers, commit count and version parts. Because they are const, their values are
/// built into every place that uses them when that code compiles.
/// </summary>
internal class ThisAssembly
{
  public static class Git
  {
    public const string IsDirtyString = "false";
    /// <summary>
    /// IsDirty is the boolean form of IsDirtyString, and both hold the same value.
    /// </summary>
    public const bool IsDirty = false;
    public const string RepositoryUrl = "https://gitlab.example/team/pivo.git";
    public const string Branch = "main";
    public const string Commit = "8bde4ae";
    public const string Sha = "8bde4ae4e029b23f994c72a4d222372563bac8fc";
    public const string CommitDate = "2025-11-26T12:09:31+01:00";
    public const string Commits = "171";
    public const string Tag = "";
    public const string BaseTag = "";
    public static class BaseVersion
    {
      public const string Major = "0";
      public const string Minor = "0";
      public const string Patch = "0";
    }
    public static class SemVer
    {
      public const string Major = "0";
      public const string Minor = "0";
      /// <summary>
      /// Patch holds the same value as Git.Commits.
      /// </summary>
      public const string Patch = "171";
      public const string Label = "";
      public const string DashLabel = "";
      public const string Source = "Default";
    }
  }
}

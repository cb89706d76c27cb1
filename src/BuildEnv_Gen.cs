// This file is auto-generated.

internal class BuildEnv_Gen {
    /// <summary>
    /// Constants are inlined into callers, so rebuild callers after regenerating this file.
    /// </summary>
    public const string whosBuild = "Jenkins";
    public const string buildNumber = "114";
}

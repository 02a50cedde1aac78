/*
 * Holds version strings as compile-time constants, with no logic, for use elsewhere in the
 * assembly.
 */
using System;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;

internal static class AssemblyVersionInfo
{
    public const string Version = "1.0.0";
    public const string VersionLabel = "1.0";
    public const string VersionDescription = "1.0";
    public const string CurrentYear = "2021";
}

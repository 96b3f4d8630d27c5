/*
 * Holds the build configuration name as a compile-time string constant.
 */
namespace VelraTix.Build;

internal static class BuildEnvironment
 {
   internal const string Name = "Release";
 }

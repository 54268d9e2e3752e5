/*
 * Compile-time version constants, major 3, minor 2, build 9, plus a build timestamp.
 */
using Multimedia;
using System;

#region Namespaces

#endregion

namespace SoftActivate.Licensing
{
    internal class Version
    {
        public const int Major = 3;
        public const int Minor = 2;
        public const int Build = 9;
        public const int BuildTimestamp = 1401711552;
    }
}

/*
 * Builds WPF pack URIs for files compiled into the AddinMediaShader assembly.
 */
using System;

namespace AddinMediaShader
{
    internal static class Global
    {
        public static Uri MakePackUri(string relativeFile)
        {
            return new Uri("pack://application:,,,/AddinMediaShader;component/" + relativeFile);
        }
    }
}

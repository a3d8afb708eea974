// Stand-in for the host application's COM helpers. This machine has no COM: no program answers.
using System.Runtime.InteropServices;

namespace Finkit.ManicTime.Common.Win32.COM
{
    public static class MarshalEx
    {
        private const int MK_E_UNAVAILABLE = unchecked((int)0x800401E3);

        /// <summary>The running program registered under progId; here none runs, so it throws as Windows does then.</summary>
        public static object GetActiveObject(string progId) =>
            throw new COMException($"Operation unavailable: no running instance of {progId}.", MK_E_UNAVAILABLE);
    }

    public static class ReflectionDynamicWrapperExtension
    {
        /// <summary>The COM object itself, for late-bound calls.</summary>
        public static dynamic Unwrap(object comObject) => comObject;
    }
}

namespace Finkit.ManicTime.Common
{
    /// <summary>The host's hidden strings. The stand-in decodes none: it answers the number it is given, as text.</summary>
    public static class StringLookup
    {
        public static string GetString(int id) => id.ToString();
    }

    public static class RandomColorGenerator
    {
        /// <summary>A colour that stays the same for the same text.</summary>
        public static int GetRandomColor(string seed)
        {
            var hash = 17;
            foreach (var c in seed ?? "")
                hash = unchecked(hash * 31 + c);
            return hash & 0xFFFFFF;
        }
    }

    public static class WebTopics
    {
        public const string HelpAddExchangeTimeline = "help/add-exchange-timeline";
        public const string HelpAddGoogleTimeline = "help/add-google-timeline";
        public const string HelpAddOutlookTimeline = "help/add-outlook-timeline";
        public const string AuthenticationIssues = "help/authentication-issues";
    }
}

using System;

namespace Telaeris.Utilities
{
    public static class modGeneral
    {
        /// <summary>
        /// The message of the exception and of its inner exceptions, one a line, at most
        /// maxDepth of them.
        /// </summary>
        public static string GetExceptionText(Exception e, int maxDepth)
        {
            string text = "";
            for (int depth = 0; e != null && depth < maxDepth; depth++, e = e.InnerException)
            {
                text += (depth == 0 ? "" : "\n") + e.Message;
            }
            return text;
        }
    }
}

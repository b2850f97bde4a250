/*
 * Extension helpers for three jobs: emptiness checks on lists, sequences, file arrays, XML node
 * lists and element attributes; flattening an exception chain into text or into the log through
 * EVRERENLogger; and finding an XML Field element by its guid attribute without regard to case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using EVREREN.Integration.Common.Logging;

namespace EVREREN.Integration.Common.Extensions
{
    public static class Extensions
    {
        /// <summary>
        /// A variable typed as IList&lt;T&gt; resolves to this overload rather than the
        /// IEnumerable&lt;T&gt; one, so only Count is read.
        /// </summary>
        public static bool IsNullOrEmpty<T>(this IList<T> list)
        {
            if (list == null)
            {
                return true;
            }

            return list.Count < 1;
        }

        public static bool IsNullOrEmpty<T>(this IEnumerable<T> enumerable)
        {
            if (enumerable == null)
            {
                return true;
            }
            // Collections report Count without being enumerated. Other sequences fall to Any(),
            // which pulls at most one element but still runs a deferred query.
            var col = enumerable as ICollection<T>;
            if (col != null)
            {
                return col.Count < 1;
            }
            return !enumerable.Any();
        }

        public static bool IsNullOrEmpty(this FileInfo[] files)
        {
            if (files == null || files.Length == 0)
            {
                return true;
            }
            return false;
        }

        public static bool IsNullOrEmpty(this XmlNodeList xmlNodes)
        {
            if (xmlNodes == null || xmlNodes.Count == 0)
            {
                return true;
            }

            return false;
        }

        public static bool IsAttributeNullOrEmpty(this XElement xElement, string attributeName)
        {
            // xElement itself must be non-null; only the attribute may be absent. An attribute
            // present with value "" also counts as empty.
            if (xElement.Attribute(attributeName) == null || xElement.Attribute(attributeName).Value == null || xElement.Attribute(attributeName).Value == string.Empty)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Recursion appends each inner exception after a newline and a tab. An exception with one
        /// inner exception yields the outer message and stack, then "\r\n\t", then the inner
        /// message and stack.
        /// </summary>
        public static string Unwind(this Exception ex)
        {
            var message = ex.Message + " : \r\n" + ex.StackTrace;

            if (ex.InnerException != null)
            {
                message += "\r\n\t" + Unwind(ex.InnerException);
            }

            return message;
        }

        /// <summary>
        /// Each exception in the chain becomes a separate Error entry. The caller's message is
        /// logged only once, because the recursive call passes null.
        /// </summary>
        public static void UnwindAndLog(this Exception ex, string message = null)
        {
            //Log the top level message provided.
            if (message != null)
            {
                EVRERENLogger.Error(message);
            }

            //Then, log the entire exception unwinding stack.
            EVRERENLogger.Error(String.Format("{0}\r\n{1}\r\n{2}", ex.GetType(), ex.Message, ex.StackTrace));

            //If there is an inner exception, unwind that as well, but don't provide a message (it's already been logged).
            if (ex.InnerException != null)
            {
                ex.InnerException.UnwindAndLog(null);
            }

        }

        /// <summary>
        /// Attempts to find a Field Xml Element with a given attribute "guid" that matches a given guid string.
        /// </summary>
        public static XElement FindFieldByGuid(this XElement searchResultXml, string fieldGuidToFind)
        {
            // Both sides are upper-cased, so "abc" matches "ABC". Every Field descendant must have
            // a guid attribute, or .Value throws. The result is null when nothing matches.
            var field = searchResultXml.Descendants("Field").FirstOrDefault(x => x.Attribute("guid").Value.ToUpperInvariant() == fieldGuidToFind.ToUpperInvariant());
            return field;
        }
    }
}

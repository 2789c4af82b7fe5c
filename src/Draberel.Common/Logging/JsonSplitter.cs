/*
 * Breaks a large JSON token into a sequence of smaller tokens, each valid on its own, by scanning
 * the token's serialized text one character at a time. Split tracks string and escape state, the
 * text that reopens every enclosing container with its key, and the brackets that close them. When
 * the gathered text exceeds the threshold at a comma that follows a closed object or array, the
 * piece is closed, parsed and yielded, and the next piece starts by reopening the same containers,
 * so every piece keeps the original nesting path.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Text;

namespace Draberel.Common.Logging
{
    public class JsonSplitter
    {
        /// <summary>
        /// Set a sensible value to Capacity StringBuilder is quite slow when expanding internal buffer.
        /// Also, a log viewing web app would be unlikely to load a file that is over a megabyte in size
        /// in memory as a single string.
        /// </summary>
        public JsonSplitter() 
        { 
        }
        private const int Capacity = 50000;
        /// <summary>
        /// Split a JObject into smaller JObjects according to the 
        /// recognized breakpoints in the serialized string.
        /// </summary>
        /// <param name="splitAfter">Size threshold.</param>
        /// <param name="json">JSON string.</param>
        /// <returns>Smaller pieces of JSON string.</returns>
        public IEnumerable<JToken> Split(int splitAfter, JToken json)
        {
            // Split is an iterator, so nothing is scanned until the result is enumerated; a null
            // token yields an empty sequence.
            if (json != null)
            {
                // JToken.ToString produces indented text, so indentation whitespace counts toward
                // each piece's length.
                string input = json.ToString();
                bool insideStringValue = false;
                // The open stack holds a prefix such as {"a":[ that reopens every container still
                // open; the close stack holds the matching closers in opening order.
                StringBuilder levelOpenStack = new StringBuilder(16);
                StringBuilder levelCloseStack = new StringBuilder(16);

                // lastToken gathers the current token's characters, quotes included, and lastKey
                // keeps the token seen before the latest colon, so a key can be copied into the
                // reopening prefix.
                StringBuilder lastToken = new StringBuilder(64);
                StringBuilder lastKey = new StringBuilder(64);

                bool escapeSequence = false;
                // Starts true and is set again by each closing bracket; cleared by each comma and
                // by bare values such as numbers or true.
                bool readyToSplit = true;
                StringBuilder output = new StringBuilder(Capacity);
                // alreadyAppended drops the comma at a cut, since the new piece begins with the
                // reopening prefix; canAppendToken marks structural characters that end a token
                // instead of joining it.
                bool alreadyAppended = false;
                bool canAppendToken = false;

                for (int i = 0; i < input.Length; ++i)
                {
                    alreadyAppended = false;
                    canAppendToken = false;
                    char next = input[i];
                    bool isWhiteSpace = char.IsWhiteSpace(next);
                    // Inside a string a backslash flips the escape flag, so in \\" the second
                    // backslash cancels the first and the quote ends the string, while in \" the
                    // quote stays inside it.
                    if (next == '\\')
                    {
                        if (insideStringValue)
                            escapeSequence = !escapeSequence;
                    }
                    else
                    {
                        if (next == '\"')
                        {
                            if (!escapeSequence)
                                insideStringValue = !insideStringValue;
                        }
                        else if (!insideStringValue)
                        {
                            switch (next)
                            {
                                case ':':
                                    if (lastKey.Length != 0)
                                        lastKey.Clear();
                                    lastKey.Append(lastToken);
                                    canAppendToken = true;
                                    break;
                                case ',':
                                    if (lastKey.Length != 0)
                                    {
                                        lastKey.Clear();
                                    }
                                    if (readyToSplit)
                                    {
                                        // Cuts only once the piece exceeds splitAfter, so pieces
                                        // usually run past it: with 100, a piece of 95 characters
                                        // plus an 80-character element reaches 175 before the
                                        // following comma cuts it.
                                        if (output.Length > splitAfter)
                                        {
                                            // Closers are appended newest first, so after {"a":[
                                            // the piece ends with ]}.
                                            for (int j = levelCloseStack.Length - 1; j >= 0; --j)
                                                output.Append(levelCloseStack[j]);

                                            // yield output chunk
                                            yield return JToken.Parse(output.ToString());

                                            output.Clear();
                                            // The new piece reopens the same containers and keys,
                                            // and the comma is not copied, so it begins straight
                                            // with the next element.
                                            output.Append(levelOpenStack);

                                            alreadyAppended = true;
                                        }
                                        readyToSplit = false;
                                    }
                                    canAppendToken = true;
                                    break;
                                // A key seen just before the bracket moves into the prefix, so the
                                // container reopens under its key.
                                case '{':
                                    if (lastKey.Length != 0)
                                    {
                                        levelOpenStack.Append(lastKey);
                                        levelOpenStack.Append(':');
                                        lastKey.Clear();
                                    }
                                    levelOpenStack.Append('{');
                                    levelCloseStack.Append('}');
                                    canAppendToken = true;
                                    break;
                                case '[':
                                    if (lastKey.Length != 0)
                                    {
                                        levelOpenStack.Append(lastKey);
                                        levelOpenStack.Append(':');
                                        lastKey.Clear();
                                    }
                                    levelOpenStack.Append('[');
                                    levelCloseStack.Append(']');
                                    canAppendToken = true;
                                    break;
                                case '}':
                                    // Removes the container's own opener, then strips any key
                                    // characters before it back to the enclosing bracket; closing
                                    // the array in {"a":[ leaves {.
                                    levelOpenStack.Length--;
                                    // places where the split can happen
                                    while (levelOpenStack.Length > 0)
                                    {
                                        if (levelOpenStack[levelOpenStack.Length - 1] == '{'
                                            || levelOpenStack[levelOpenStack.Length - 1] == '[')
                                            break;

                                        levelOpenStack.Length--;
                                    }
                                    levelCloseStack.Length--;
                                    readyToSplit = true;
                                    canAppendToken = true;
                                    break;
                                case ']':
                                    if (lastKey.Length != 0)
                                    {
                                        lastKey.Clear();
                                    }
                                    levelOpenStack.Length--;
                                    while (levelOpenStack.Length > 0)
                                    {
                                        if (levelOpenStack[levelOpenStack.Length - 1] == '{'
                                            || levelOpenStack[levelOpenStack.Length - 1] == '[')
                                            break;
                                        levelOpenStack.Length--;
                                    }
                                    levelCloseStack.Length--;
                                    readyToSplit = true;
                                    canAppendToken = true;
                                    break;
                                default:
                                    if (readyToSplit && !isWhiteSpace)
                                        readyToSplit = false;
                                    break;
                            }
                        }

                        // Any character after the backslash ends the escape, so only that one
                        // character is escaped.
                        if (escapeSequence)
                            escapeSequence = false;
                    }

                    // Whitespace outside strings neither joins nor clears the token; structural
                    // characters clear it.
                    if ((!isWhiteSpace || insideStringValue) && !canAppendToken)
                        lastToken.Append(next);
                    else if (lastToken.Length != 0 && !isWhiteSpace)
                        lastToken.Clear();

                    if (!alreadyAppended)
                        output.Append(next);
                }

                // What follows the last split point closes every container, so it is the last
                // piece.
                if (output.Length > 0)
                    yield return JToken.Parse(output.ToString());
            }
        }
    }
}

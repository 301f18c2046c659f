/*
 * Splits text into lines of tokens in one pass over its characters, all inside the constructor,
 * which fills TokenLines. Whitespace ends a token and a line break ends a line. Quoted strings
 * keep their quotes and spaces, and '#' or a token starting with '//' starts a comment. For
 * example, "name 'a b' [x y]" gives the tokens name, 'a b' and x y.
 */
using System;
using System.Collections.Generic;
using Oblatec.Core.Common;

namespace Oblatec.Core.DataAccess.Model
{
    //Line oriented tokenizer.
    public class DatamodelTokenizer
    {

        public List<List<Token>> TokenLines { get; set; }
        /// <summary>
        /// Depth of square brackets: only the outermost pair is dropped, inner brackets stay as
        /// text, and a depth above zero at the end throws.
        /// </summary>
        private int bracketDepth = 0;

        private bool isInComment = false;
        private bool isInString = false;

        private Token currentToken;
        private List<Token> currentLine;

        public DatamodelTokenizer(string text)
        {
            TokenLines = new List<List<Token>>();

            for (var i = 0; i < text.Length; i++)
            {
                // A quote preceded by a backslash doesn't open or close a string, and the
                // backslash stays in the token.
                bool backslash = i != 0 && text[i - 1] == '\\';
                var c = text[i];

                // A bracket is not counted when the current token ends in a backslash; it then
                // falls through and is added as ordinary text.
                if (!isInString && c == ']' && (currentToken == null || !currentToken.Text.EndsWith("\\")))
                {
                    bracketDepth--;
                    if (bracketDepth > 0) AddChar(c);
                }
                else if (!isInString && c == '[' && (currentToken == null || !currentToken.Text.EndsWith("\\")))
                {
                    if (bracketDepth > 0) AddChar(c);
                    bracketDepth++;
                }
                else if (bracketDepth > 0)
                {

                    // Inside brackets every character is kept, including spaces, quotes, '#' and
                    // line breaks.
                    AddChar(c);

                }
                else if (c == '#' && !isInString)
                {
                    isInComment = true;
                }
                else if (c == '\'' && !isInComment)
                {
                    AddChar(c);
                    isInString = !backslash ? !isInString : isInString;
                    if (!isInString) FinishToken();
                }
                else
                {

                    if (c == '\n' || c == '\r')
                    {
                        // Line breaks end any comment and any unclosed string, so outside brackets
                        // a string can't span lines.
                        FinishLine();
                    }
                    else if (isInComment)
                    {
                        // Comment text is skipped.
                    }
                    else if (isInString)
                    {
                        AddChar(c);
                    }
                    else if (Char.IsWhiteSpace(c))
                    {
                        FinishToken();
                    }
                    else
                    {
                        AddChar(c);
                    }
                }
            }
            if (bracketDepth > 0)
            {
                throw new UserMessageException(ErrorCode.INPUT_MISSING, "Missing closing bracket: ]", "");
            }

        }

        private void AddChar(char c)
        {
            if (currentLine == null)
            {
                currentLine = new List<Token>();
                TokenLines.Add(currentLine);

            }
            if (currentToken == null)
            {
                var t = new Token();
                currentLine.Add(t);
                currentToken = t;
            }
            currentToken.Text += c;
            // Only a token starting with '//' becomes a comment; in a//b the slashes stay part of
            // the token.
            if (currentToken.Text.StartsWith("//"))
            {
                isInComment = true;
                currentLine.Remove(currentToken);
            }
        }

        private void FinishLine()
        {
            currentToken = null;
            // A list emptied by a removed '//' token stays current, so the next line fills it
            // instead of leaving an empty entry.
            if (currentLine != null && currentLine.Count > 0) currentLine = null;
            isInComment = false;
            isInString = false;
        }

        private void FinishToken()
        {
            currentToken = null;
        }

        public class Token
        {

            public override string ToString()
            {
                return Text;
            }

            public string Text { get; set; } = "";
        }
    }
}

/*
 * Matches text against a pattern case-insensitively: * matches any run of characters, ? matches
 * one character, [abc] or [^abc] matches one character in or out of a set, and [a-z] matches one
 * character in a range. The text is walked one character at a time while a pattern index advances
 * alongside it. After a mismatch, if a * has been seen, matching jumps back to that * and restarts
 * one text character later. The result is true only if the whole text is consumed and nothing but
 * * remains in the pattern.
 */
using System;
using System.Collections.Generic;

namespace Prisanix.Core;

public static class SqlLikeStringUtilities
{
    /// <summary>
    /// Walks the text. A mismatch after a * jumps back to that * and retries from the text's
    /// character after where it last started.
    /// </summary>
    public static bool SqlLike(string pattern, string str)
    {
        bool isMatch = true;
        bool inWildcard = false;
        bool anyChar = false;
        bool inCharSet = false;
        bool inNegatedCharSet = false;
        bool patternEnded = false;
        // Stays -1 until a * is seen, and then a mismatch fails the match outright.
        int wildcardIndex = -1;
        // Where in the text matching after that * last started; a fallback retries from the next one.
        int wildcardStrIndex = 0;
        int patternIndex = 0;
        var charSet = new List<char>();
        char patternChar = '\0';
        for (int i = 0; i < str.Length; i++)
        {
            char strChar = str[i];
            patternEnded = patternIndex >= pattern.Length;
            if (!patternEnded)
            {
                patternChar = pattern[patternIndex];
                if (!inWildcard && patternChar == '*')
                {
                    wildcardIndex = patternIndex;
                    wildcardStrIndex = i;
                    inWildcard = true;
                    // Runs of * collapse into one.
                    for (; patternIndex < pattern.Length && pattern[patternIndex] == '*'; patternIndex++)
                    {
                    }

                    if (patternIndex >= pattern.Length)
                    {
                        patternChar = '\0';
                    }
                    else
                    {
                        patternChar = pattern[patternIndex];
                    }

                    // When the * is followed by ? or [, wildcard scanning stops and that token
                    // consumes the current character directly.
                    inWildcard = patternChar != '?' && patternChar != '[';
                }

                if (patternChar == '?')
                {
                    anyChar = true;
                    patternIndex++;
                }
                else if (patternChar == '[')
                {
                    // Reads past the bracket; an unclosed set at the end of the pattern matches
                    // nothing.
                    if (++patternIndex < pattern.Length && pattern[patternIndex] == '^')
                    {
                        inNegatedCharSet = true;
                        patternIndex++;
                    }
                    else
                    {
                        inCharSet = true;
                    }

                    charSet.Clear();
                    // A range is recognized only in the exact form X-Y]. Its characters are stored
                    // in uppercase, so [a-c] gives A, B and C. A reversed range adds nothing.
                    if (patternIndex + 3 < pattern.Length && pattern[patternIndex + 1] == '-' && pattern[patternIndex + 3] == ']')
                    {
                        char rangeStart = char.ToUpper(pattern[patternIndex]);
                        patternIndex += 2;
                        char rangeEnd = char.ToUpper(pattern[patternIndex]);
                        if (rangeStart <= rangeEnd)
                        {
                            for (char ch = rangeStart; ch <= rangeEnd; ch = (char)(ch + 1))
                            {
                                charSet.Add(ch);
                            }
                        }

                        patternIndex++;
                    }

                    // Any characters left before ] join the set literally.
                    while (patternIndex < pattern.Length && pattern[patternIndex] != ']')
                    {
                        charSet.Add(char.ToUpper(pattern[patternIndex]));
                        patternIndex++;
                    }

                    patternIndex++;
                }
            }

            if (inWildcard)
            {
                // While a * is pending, text characters are skipped until one equals the literal
                // after the *: with *b and "aab", both a characters are skipped and b matches.
                if (char.ToUpper(strChar) == char.ToUpper(patternChar))
                {
                    inWildcard = false;
                    wildcardStrIndex = i;
                    patternIndex++;
                }
            }
            else if (anyChar)
            {
                anyChar = false;
            }
            else if (inCharSet || inNegatedCharSet)
            {
                bool inSet = charSet.Contains(char.ToUpper(strChar));
                if ((inNegatedCharSet && inSet) || (inCharSet && !inSet))
                {
                    if (wildcardIndex >= 0)
                    {
                        patternIndex = wildcardIndex;
                        // The loop's i++ then resumes one character after the last start, with the
                        // pattern back at the *.
                        i = wildcardStrIndex;
                    }
                    else
                    {
                        isMatch = false;
                        break;
                    }
                }

                // A set matches exactly one character, so set mode ends here.
                inCharSet = (inNegatedCharSet = false);
            }
            else if (!patternEnded && char.ToUpper(strChar) == char.ToUpper(patternChar))
            {
                patternIndex++;
            }
            else if (wildcardIndex >= 0)
            {
                patternIndex = wildcardIndex;
                i = wildcardStrIndex;
            }
            else
            {
                isMatch = false;
                break;
            }
        }

        // With the text consumed, trailing * still match: ab* against "ab" succeeds. Empty text
        // matches only an empty or all-* pattern.
        patternEnded = patternIndex >= pattern.Length;
        if (isMatch && !patternEnded)
        {
            bool onlyWildcardsLeft = true;
            for (int j = patternIndex; j < pattern.Length; j++)
            {
                if (pattern[j] != '*')
                {
                    onlyWildcardsLeft = false;
                    break;
                }
            }

            if (onlyWildcardsLeft)
            {
                patternEnded = true;
            }
        }

        return isMatch && patternEnded;
    }
}

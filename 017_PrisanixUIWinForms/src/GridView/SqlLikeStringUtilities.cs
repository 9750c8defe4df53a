using System;
using System.Collections.Generic;

namespace Prisanix.UI.WinForms.GridView
{
    /// <summary>
    /// It provides utilities for SQL Like comparison with string
    /// </summary>
    public static class SqlLikeStringUtilities
    {
        /// <summary>
        /// Compare the specifieed pattern against the specified str.
        /// Can be used for SQL LIKE comparison of string
        /// </summary>
        /// <param name="pattern">pattern to look for</param>
        /// <param name="str">string to be compared with</param>
        /// <returns>true if matched; 
        /// false if not matched</returns>
        /// <remarks>
        /// Wildchars for pattern:
        /// '*': matching zero ore more characters
        /// '?': matching exactly one character
        /// '[charlist]': matching one character in the list
        /// '[^charlist]': matching one character not in the list
        /// </remarks>
        public static bool SqlLike(string pattern, string str)
        {
            // Neither argument may be null: str.Length and pattern.Length are always read.
            // Matching ignores case, since both sides go through char.ToUpper.
            bool o_ToRet = true;
            bool flag_multiChars = false;
            bool flag_singleChar = false;
            bool flag_listChars = false;
            bool flag_inverseListChars = false;
            bool eos = false;

            // Index of the last '*' seen, or -1 if none yet. With -1, any mismatch fails the whole
            // match, because there is nothing to fall back to.
            int multiCharsCP_s = -1;
            // Index in str where matching after that '*' last started; a fallback retries from the
            // next character.
            int multiCharsStr_s = 0;
            int index = 0;

            List<char> charList = new List<char>();
            char charP = '\0';
            //Iterate string until index reaches the end of string
            for (int i = 0; i < str.Length; i++)
            {
                //Get current char
                char c = str[i];

                //Whether the end of patter string reached
                eos = index >= pattern.Length;
                if (eos) charP = '\0';

                //If end of pattern string is not reached
                if (!eos)
                {
                    charP = pattern[index];

                    {
                        // Asterisk (*) represents any string  
                        if (!flag_multiChars && charP == '*')
                        {
                            // Remember where the asterisk run starts. A later mismatch resets
                            // index here, so matching restarts from the asterisk.
                            multiCharsCP_s = index;
                            multiCharsStr_s = i;
                            flag_multiChars = true;

                            //Skip asterisks
                            for (; index < pattern.Length && pattern[index] == '*'; index++) ;

                            //Asterisk at the end of the pattern means that the rest of the string  
                            //in str will always match  .
                            if (index >= pattern.Length)
                            {
                                // '\0' is used as the character after a trailing '*', so the rest
                                // of str stays in multi-chars mode.
                                charP = '\0';
                            }
                            else
                            {
                                charP = pattern[index];
                            }
                            flag_multiChars = charP != '?' && charP != '[';
                        }

                        //Question mark ... represents exactly one character 
                        if (charP == '?')
                        {
                            flag_singleChar = true;
                            index++;
                        }

                        //Brackets [ ... ] represents one character in a list or range 
                        else if (charP == '[')
                        {
                            // An unclosed set at the end of the pattern matches nothing.
                            if (++index < pattern.Length && pattern[index] == '^')
                            {
                                flag_inverseListChars = true;
                                index++;
                            }
                            else
                            {
                                flag_listChars = true;
                            }

                            charList.Clear();

                            //Range such as a-c: add every character from the first to the last
                            if (index + 3 < pattern.Length && pattern[index + 1] == '-' && pattern[index + 3] == ']')
                            {
                                char startRangeChar = char.ToUpper(pattern[index]);
                                index += 2;

                                char endRangeChar = char.ToUpper(pattern[index]);

                                //Build the range chars
                                if (startRangeChar <= endRangeChar)
                                {
                                    for (char j = startRangeChar; j <= endRangeChar; j++)
                                    {
                                        charList.Add(j);
                                    }
                                }
                                // This moves index onto ']', so the loop below adds nothing more.
                                index++;
                            }

                            //Create the list of the squared bracket
                            while (index < pattern.Length && pattern[index] != ']')
                            {
                                charList.Add(char.ToUpper(pattern[index]));
                                index++;
                            }

                            //Skip the closing bracket
                            index++;
                        }
                    }
                }

                /* multi-chars mode: skip all chars, looking for one literal match */
                if (flag_multiChars)
                {
                    //MultiChar breaks when: current character in the string, 
                    //equal to the character after the wildchar '*'
                    if (char.ToUpper(c) == char.ToUpper(charP))
                    {
                        // The literal after '*' has been found, so leave multi-chars mode and move
                        // past it in the pattern.
                        flag_multiChars = false;
                        multiCharsStr_s = i;
                        index++;
                    }
                }
                else
                {
                    if (flag_singleChar)
                    {
                        flag_singleChar = false;
                    }
                    else if (flag_listChars | flag_inverseListChars)
                    { /* brackets scan ...*/
                        // charList holds upper-case characters only, so the string character is
                        // upper-cased to match.
                        bool contains = charList.Contains(char.ToUpper(c));
                        if ((flag_inverseListChars && contains) || (flag_listChars && !contains))
                        {
                            if (multiCharsCP_s >= 0)
                            {
                                index = multiCharsCP_s;
                                i = multiCharsStr_s;
                            }
                            else
                            {/* no pattern* matching before? then matching fail!*/
                                o_ToRet = false;
                                break;
                            }
                        }
                        // The bracket set has been used for this one character.
                        flag_inverseListChars = flag_listChars = false;

                    }
                    else
                    { /* between literal char case */
                        if (char.ToUpper(c) == char.ToUpper(charP))
                        {
                            index++; /* goto next patten */
                        }
                        else
                        {
                            if (multiCharsCP_s >= 0)
                            {
                                index = multiCharsCP_s;
                                i = multiCharsStr_s;
                            }
                            else
                            {
                                o_ToRet = false;
                                break;
                            }
                        }
                    }
                }
            }
            /* if the string ending by file wildcard * and there is multichar check in the beginning*/
            eos = index >= pattern.Length;
            // Only asterisks may be left over, because they match an empty remainder. "ab*"
            // against "ab" matches, while "abc" against "ab" does not.
            if (o_ToRet && (!eos))
            { /* remain characters, check if the are asterisk!*/
                bool asterisksRemains = true;
                for (int i = index; i < pattern.Length; i++)
                {
                    if (pattern[i] != '*')
                    {
                        asterisksRemains = false;
                        break;
                    }
                }
                if (asterisksRemains)
                {
                    eos = true;
                }
            }
            // A match needs every string character accepted and the pattern used up. For an empty
            // str, the pattern "" or "*" gives true and "a" gives false.
            return o_ToRet && eos;
        }
    }
}

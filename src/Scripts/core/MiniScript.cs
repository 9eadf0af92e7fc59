/*
 * Evaluates small condition scripts with one comparison per line, written as left side, operator
 * and right side separated by spaces. Each side first passes through ExtractValue, which swaps in
 * an instance setting or the world's day count. Each line then counts as a pass or a fail, and the
 * totals decide the result according to requireAnyPass.
 */
using System;
using System.Globalization;
using Dallalor.Character;
using Dallalor.Core.DataObjects;
using UnityEngine;

namespace Dallalor.Core
{
    public static class MiniScript
    {
        /// <summary>
        /// With requireAnyPass, the result is true when at least one line passes; otherwise it is
        /// true only when no line fails. An empty script is therefore true without requireAnyPass
        /// and false with it.
        /// </summary>
        public static bool Check(string script, bool requireAnyPass, bool nullIsInfinity, GameObject sender = null)
        {
            int yep = 0;
            int nope = 0;

            string[] lines = script.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < lines.Length; i++)
            {
                // Lowercasing happens before ExtractValue, so setting keys and literal values are
                // always matched in lowercase; words past the third are ignored.
                string[] words = lines[i].ToLowerInvariant().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length < 3)
                {
                    WSDebug.LogWarning("Failed parsing Miniscript Check on:\n" + script, sender);
                    nope++;
                    continue;
                }

                //parsing "null" to 0 because CheckStringAsMiniScript will input null in stead of 0.
                
                words[0] = ExtractValue(words[0]);
                words[2] = ExtractValue(words[2]);

                // Equality compares the extracted words as text before any null handling, so 1 ==
                // 1.0 fails and null == 0 fails.
                if (words[1] == "==")
                {
                    if (words[0] == words[2])
                    {
                        yep++;
                    }
                    else
                    {
                        nope++;
                    }
                    continue;
                }

                if (words[0] == "null" && !nullIsInfinity)
                {
                    words[0] = "0";
                }
                else if(words[0] == "null" && nullIsInfinity)
                {
                    // With nullIsInfinity, a null side parses to about 1e23, so null > 100 passes
                    // while null < 100 fails.
                    words[0] = "99999999999999999999999";
                }

                if (words[2] == "null" && !nullIsInfinity)
                {
                    words[2] = "0";
                }
                else if (words[2] == "null" && nullIsInfinity)
                {
                    words[2] = "99999999999999999999999";
                }

                float left;

                // The invariant culture makes 1.5 parse the same way on machines whose locale uses
                // a comma as the decimal mark.
                if (!float.TryParse(words[0], NumberStyles.Float, CultureInfo.InvariantCulture, out left))
                {
                    WSDebug.LogWarning("Failed parsing Miniscript, left hand not a number:\n" + script);
                    nope++;
                }

                float right;

                if (!float.TryParse(words[2], NumberStyles.Float, CultureInfo.InvariantCulture, out right))
                {
                    WSDebug.LogWarning("Failed parsing Miniscript, right hand not a number:\n" + script);
                    nope++;
                }

                switch (words[1])
                {
                    case "<":
                        if (left < right)
                        {
                            yep++;
                        }
                        else
                        {
                            nope++;
                        }
                        break;
                    case ">":
                        if (left > right)
                        {
                            yep++;
                        }
                        else
                        {
                            nope++;
                        }
                        break;
                    case "<=":
                        if (left <= right)
                        {
                            yep++;
                        }
                        else
                        {
                            nope++;
                        }
                        break;
                    case ">=":
                        if (left >= right)
                        {
                            yep++;
                        }
                        else
                        {
                            nope++;
                        }
                        break;
                    default:
                        WSDebug.LogWarning("Failed parsing Miniscript, unknown operator:\n" + script, sender);
                        nope++;
                        break;
                }
            }

            if (requireAnyPass)
                return yep > 0;

            return nope == 0;
        }

        static string ExtractValue(string line)
        {
            // Needs a GameManager in the scene; both scene searches run for every word passed in,
            // plain numbers included.
            SettingsList settings = GameObject.FindObjectOfType<GameManager>().instanceSettings;
            WorldTime worldTime = GameObject.FindObjectOfType<GameManager>().worldTime;

            if (line.Contains("instancesetting"))
            {
                // Example: instancesetting.rain splits into instancesetting and rain, and the
                // setting stored under rain replaces the word.
                string[] keys = line.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                return settings.Get(keys[1]);
            }

            switch (line)
            {
                case "worldtime.alldays":
                    return worldTime.GetPlaytimeGameDays().ToString(CultureInfo.InvariantCulture);
            }

            return line;
        }   
    }
}

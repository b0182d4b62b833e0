/*
 * Evaluates a three-part condition such as "1.2.3" ">=" "1.10" and returns whether it holds.
 * Compare looks at both operands and picks one comparer. When both parse as System.Version it
 * compares them part by part; when both contain only digit characters it compares them as Int32;
 * otherwise it uses a culture-sensitive string comparison. Each comparer accepts the operators =,
 * ==, >, >=, <, <=, <> and !=, and returns false for any other operator text. The class holds no
 * state.
 */
using System;

namespace Autorun.Tool
{
    class CompareEx
    {
        /// <summary>
        /// The order of the checks matters. "5" on its own is not a Version, because a Version
        /// needs at least two parts, so "5" against "10" reaches the number branch and gives 5 &lt;
        /// 10, where a string comparison would put "10" first. A version against a non-version,
        /// such as "1.2" against "abc", falls through to the string comparison.
        /// </summary>
        public static bool Compare(string value1, string logic, string value2)
        {
            bool bValueI = IsVersion(value1);
            bool bValueII = IsVersion(value2);

            // Both sides must be versions for this branch. "1.10" > "1.9" is true here because the
            // second parts compare as 10 > 9.
            if (bValueI && bValueII)
            {
                return CompareVersion(value1, logic, value2);
            }

            if (IsNumber(value1) && IsNumber(value2))
            {
                // IsNumber also accepts text that Int32 cannot hold, such as an empty string or
                // "99999999999". Convert.ToInt32 then throws, the exception is dropped, and the
                // pair is compared as strings below.
                try
                {
                    int nValueI = Convert.ToInt32(value1);
                    int nValueII = Convert.ToInt32(value2);

                    return CompareNum(nValueI, logic, nValueII);
                }
                catch
                { }
            }

            return CompareStr(value1, logic, value2);
        }



        private static bool CompareStr(string value1, string logic, string value2)
        {
            // String.Compare without options is culture-sensitive, so the outcome can depend on
            // the current culture. Each operator below is tested in turn and returns true only on
            // a match. A recognised operator whose test fails and an unknown operator both reach
            // the final false.
            int comparison = String.Compare(value1, value2);

            if ((logic == "=") || (logic == "=="))
            {
                if (comparison == 0)
                {
                    return true;
                }
            }
            if (logic == ">")
            {
                if (comparison == 1)
                {
                    return true;
                }
            }

            if (logic == ">=")
            {
                if ((comparison == 1) || (comparison == 0))
                {
                    return true;
                }
            }

            if (logic == "<")
            {
                if (comparison == -1)
                {
                    return true;
                }
            }

            if (logic == "<=")
            {
                if ((comparison == -1) || (comparison == 0))
                {
                    return true;
                }
            }

            if ((logic == "<>") || (logic == "!="))
            {
                if (comparison != 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Applies the same operator set as CompareStr to the two parsed integers.
        /// </summary>
        private static bool CompareNum(int value1, string logic, int value2)
        {
            if ((logic == "=") || (logic == "=="))
            {
                if (value1 == value2)
                {
                    return true;
                }
            }

            if (logic == ">")
            {
                if (value1 > value2)
                {
                    return true;
                }
            }

            if (logic == ">=")
            {
                if (value1 >= value2)
                {
                    return true;
                }
            }

            if (logic == "<")
            {
                if (value1 < value2)
                {
                    return true;
                }
            }

            if (logic == "<=")
            {
                if (value1 <= value2)
                {
                    return true;
                }
            }

            if ((logic == "<>") || (logic == "!="))
            {
                if (value1 != value2)
                {
                    return true;
                }
            }

            return false;
        }

        private static bool CompareVersion(string value1, string logic, string value2)
        {
            // Both strings have already passed IsVersion, so these constructors do not throw here.
            // A missing part counts as lower than zero, so "1.2" < "1.2.0" is true and "1.2" ==
            // "1.2.0" is false.
            Version v1 = new Version(value1);
            Version v2 = new Version(value2);

            if ((logic == "=") || (logic == "=="))
            {
                if (v1 == v2)
                {
                    return true;
                }
            }

            if (logic == ">")
            {
                if (v1 > v2)
                {
                    return true;
                }
            }

            if (logic == ">=")
            {
                if (v1 >= v2)
                {
                    return true;
                }
            }

            if (logic == "<")
            {
                if (v1 < v2)
                {
                    return true;
                }
            }

            if (logic == "<=")
            {
                if (v1 <= v2)
                {
                    return true;
                }
            }

            if ((logic == "<>") || (logic == "!="))
            {
                if (v1 != v2)
                {
                    return true;
                }
            }

            return false;
        }



        private static bool IsNumber(string value)
        {
            bool bOk = true;
            // An empty string has no character to reject and so counts as a number. char.IsDigit
            // also accepts decimal digits from other scripts, not only 0 to 9.
            foreach (char chTest in value)
            {
                if (char.IsDigit(chTest) == false)
                {
                    bOk = false;
                    break;
                }
            }
            return bOk;
        }

        private static bool IsVersion(string param)
        {
            bool bOk = true;
            // The Version constructor throws for null, for fewer than two or more than four parts,
            // and for non-numeric or negative parts; any of these yields false.
            try
            {
                new Version(param);
            }
            catch
            {
                bOk = false;
            }
            return bOk;
        }
    }
}

/*
 * Parses a version label into a release-state letter, a number and a final sub-version character,
 * then orders labels by number, then sub-version, then release state. The constructor reads all
 * three fields once, and every operator compares those fields directly, with equality requiring
 * all three to match.
 */
using System;

namespace TM1800SW
{
    class CHmiVersionNumber
    {
        private char m_chReleaseState;
        private int m_nVersion;
        private char m_chSubVersion;

        public CHmiVersionNumber(string strVersion)
        {
            char[] chNums = { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' };

            // The first character is the release state, and an empty label fails here, before the
            // format check.
            m_chReleaseState = strVersion[0];

            int nIndex = strVersion.LastIndexOfAny(chNums);	//Get last index of numeric contained in string

            if (nIndex == -1)
            {
                throw new Exception("Illegal version format found: \"" + strVersion + "\"");
            }

            // Substring takes nIndex characters from position 1, so it ends exactly at the last
            // digit: for "R12a" the last digit sits at index 2, giving "12". A non-digit inside
            // that span makes int.Parse throw.
            string strNum = strVersion.Substring(1, nIndex);

            m_nVersion = int.Parse(strNum);
            // The final character is always taken as the sub-version, even when it is a digit.
            m_chSubVersion = strVersion[strVersion.Length - 1];
        }

        public static bool operator >(CHmiVersionNumber compVersion1, CHmiVersionNumber compVersion2)
        {
            if (compVersion1.m_nVersion > compVersion2.m_nVersion)
                return true;
            else if (compVersion1.m_nVersion < compVersion2.m_nVersion)
                return false;

            if (compVersion1.m_chSubVersion > compVersion2.m_chSubVersion)
                return true;
            else if (compVersion1.m_chSubVersion < compVersion2.m_chSubVersion)
                return false;

            // Only 'R' outranks another state, so two different non-'R' states compare as neither
            // greater nor less, and the < operator mirrors this.
            if (compVersion1.m_chReleaseState == 'R' && compVersion2.m_chReleaseState != 'R')
                return true;
            else if (compVersion1.m_chReleaseState != 'R' && compVersion2.m_chReleaseState == 'R')
                return false;

            return false;
        }

        public static bool operator <(CHmiVersionNumber compVersion1, CHmiVersionNumber compVersion2)
        {
            if (compVersion1.m_nVersion < compVersion2.m_nVersion)
                return true;
            else if (compVersion1.m_nVersion > compVersion2.m_nVersion)
                return false;

            if (compVersion1.m_chSubVersion < compVersion2.m_chSubVersion)
                return true;
            else if (compVersion1.m_chSubVersion > compVersion2.m_chSubVersion)
                return false;

            if (compVersion1.m_chReleaseState != 'R' && compVersion2.m_chReleaseState == 'R')
                return true;
            else if (compVersion1.m_chReleaseState == 'R' && compVersion2.m_chReleaseState != 'R')
                return false;

            return false;
        }

        /// <summary>
        /// Unlike the ordering operators, equality compares the release state exactly, so two
        /// different non-'R' states are unequal.
        /// </summary>
        public static bool operator ==(CHmiVersionNumber compVersion1, CHmiVersionNumber compVersion2)
        {
            if (ReferenceEquals(compVersion1, null) || ReferenceEquals(compVersion2, null))
                return ReferenceEquals(compVersion1, compVersion2);

            bool retVal = true;

            if (compVersion1.m_chSubVersion != compVersion2.m_chSubVersion)
                retVal = false;

            if (compVersion1.m_chReleaseState != compVersion2.m_chReleaseState)
                retVal = false;

            if (compVersion1.m_nVersion != compVersion2.m_nVersion)
                retVal = false;

            return retVal;
        }

        public static bool operator !=(CHmiVersionNumber compVersion1, CHmiVersionNumber compVersion2)
        {
            return !(compVersion1 == compVersion2);
        }

        public override bool Equals(object obj)
        {
            // Equality is delegated to the == operator.
            CHmiVersionNumber compVersion = (CHmiVersionNumber)obj;

            return this == compVersion;
        }

        public override int GetHashCode()
        {
            return m_nVersion ^ (m_chSubVersion << 16) ^ (m_chReleaseState << 24);
        }
    }
}

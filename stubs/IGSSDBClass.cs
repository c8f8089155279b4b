// Stand-in for the SCADA server's COM interface IGSSonline: ReadDB reads a plain text file of
// Object!atom=value lines instead of the live database.
using System;
using System.IO;

namespace IGSSonline
{
    public class IGSSDBClass
    {
        /**
         * @fn public object ReadDB(string name)
         * @brief Read the value of an Object!atom name, anew at each call.
         * @param string name. The name, as Object!atom.
         * @return The text after '=' on the line of that name in the file named by the
         * environment variable IGSSDB, else igssdb.txt in the working directory.
         */
        public object ReadDB(string name)
        {
            string strPath = Environment.GetEnvironmentVariable("IGSSDB") ?? "igssdb.txt";

            foreach (string strLine in File.ReadAllLines(strPath))
            {
                int nEquals = strLine.IndexOf('=');
                if (nEquals >= 0 && strLine.Substring(0, nEquals) == name)
                {
                    return strLine.Substring(nEquals + 1);
                }
            }
            throw new ArgumentException("No such atom in " + strPath + ": " + name);
        }
    }
}

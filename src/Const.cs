/*
 * Holds the shared numeric codes: port kinds, result-tab and sup-mode indexes, and the command ids
 * that the main window's buttons carry in their Tag and pass to Program.SendCommand.
 */
namespace WB2FSupportTool
{
    class Const
    {
        /// <summary>
        /// Program.GetPortType returns these values; the main window offers auto detect only for
        /// SERIAL and uses the value to index its list of port names.
        /// </summary>
        public enum PORTTYPE { SERIAL = 0, TCPIP = 1, UDPIP = 2 }
        /// <summary>
        /// Values 0 to 4 follow the order of the result tabs and of FormMain.resultBoxes, so they
        /// serve directly as tab and box indexes.
        /// </summary>
        public enum RESULTTAB { READ = 0, TUNE, SUP1, SUP2, SUP3 }
        public enum SUPMODE { SUPA = 0, SUPB, SUPC }

        /// <summary>
        /// Command ids: the rows of Data\Command.csv.
        /// </summary>
        public enum CMD
        {
            GET = 1,
            GCMD = 2,
            SCMD = 3,
            READ = 4,
            READ2 = 5,
            READ3 = 6,
            TRGSTART = 7,
            TRGSTOP = 8,
            VER = 9,
            BVER = 10,
            COMGET = 11,
            RESET = 12,
            INIT = 13,
            TSNV = 14,
            TSAV = 15,
            TMAXS = 16,
            EXFIN = 17,
            EXFIN2 = 18,
            STOP = 19,
            LOT = 20,
            LOTA = 21,
            LOTS = 22,
            SUPA = 23,
            SUPB = 24,
            SUPC = 25,
            SIMAGE = 26,
            SIMAGE2 = 27,
            SIMAGE3 = 28,
            GIMAGE = 29,
            SGIMAGE = 30,
            IIMAGE = 31,
            SSIMAGE = 32,
            IGINF = 33,
            SSIMAGE1 = 34,
            SSIMAGE2 = 35,
            SSIMAGE3 = 36,
            IGDIVA2 = 37,
            IGDIVA = 38,
            /// <summary>
            /// No member has the value 39, so casting 39 to CMD gives an unnamed value.
            /// </summary>
            GTAINF = 40,
            GTBINF = 41,
            GTADIVA = 42,
            GTBDIVA = 43,
            DIRT = 44,
            DIRP = 45,
            DIRT2 = 46,
            DIRP2 = 47,
            SPCT = 48,
            SPCP = 49,
            BLKT = 50,
            BLKP = 51,
            SHOT = 52,
            SAVEIMG = 53,
            SAVEIMG2 = 54,
            MEMCWR = 55,
            MEMEWR = 56,
            STORE = 75
        }
    }
}

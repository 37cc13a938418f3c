/*
 * Serves a fixed table of 336 strings from one shared byte buffer of UTF-8 text, decoding each
 * string only the first time it is requested. Each public accessor pairs a fixed slot in the
 * string cache with a fixed byte offset and length in the buffer. On a cache miss it passes those
 * three numbers to the private decoder, which converts the slice, stores the result in the slot
 * and returns it. The two static arrays are shared state that no method here assigns, so both must
 * be set before the first accessor runs. The slices are laid out back to back: A() covers bytes 0
 * to 2, a() starts at byte 3, and the last accessor, Dl(), ends at byte 4122.
 */
using System.Runtime.InteropServices;
using System.IO.Packaging;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Resources;
using System.Runtime.CompilerServices;

namespace baa {
    [StructLayout(LayoutKind.Auto, CharSet=CharSet.Auto)]
    internal partial class gaz {
        /// <summary>
        /// Holds the encoded text that every accessor slices. Its contents and the offset/length
        /// pairs below must change together, because a slice boundary is a hard-coded number.
        /// Reading Dl() needs at least 4123 bytes (offset 4120 plus length 3). A shorter array
        /// makes GetString throw ArgumentOutOfRangeException for the accessors whose slices run
        /// past its end. A null array makes GetString throw ArgumentNullException on the first
        /// cache miss.
        /// </summary>
        internal static byte[] aiqc;

        /// <summary>
        /// Caches one decoded string per accessor slot, and a null entry means the slot has not
        /// been decoded yet. The highest slot used is 335, so the array needs at least 336
        /// elements. Smaller arrays throw IndexOutOfRangeException from the accessors past the end,
        /// and a null array throws NullReferenceException on the first lookup. Being static, it
        /// keeps decoded strings alive for the life of the process. Assigning a new array drops
        /// them, and later calls then decode again.
        /// </summary>
        internal static string[] aiqd;

        /// <summary>
        /// Decodes one slice and memoizes it. The offset and length are byte counts, not character
        /// counts. A 10-byte slice yields 10 characters when every byte is ASCII, but fewer when it
        /// holds multi-byte UTF-8 sequences, so string lengths cannot be read off the length
        /// argument.
        /// </summary>
        private static string aiqe(int index, int offset, int length) {
            // Encoding.UTF8 substitutes U+FFFD for malformed byte sequences rather than throwing.
            // A slice whose bounds cut through a multi-byte character still returns a string, with
            // replacement characters at the cut instead of an exception.
            string value = System.Text.Encoding.UTF8.GetString(aiqc, offset, length);
            // Storing before returning is what lets the callers' null checks hit on later calls.
            // The write takes no lock: if two threads miss the same slot together, each decodes
            // the same bytes and stores an equal string, and the later write is the one kept.
            aiqd[index] = value;
            // Returns the very instance it just stored, so a first call and the cache hits after
            // it hand the caller the same reference, apart from the concurrent case above.
            return value;
        }

        /// <summary>
        /// Slot 0 reads the first three bytes of the buffer, offsets 0, 1 and 2.
        /// </summary>
        public static string A() {
            // The ?? operator calls the decoder only while the slot is null, so each slot pays the
            // decoding cost once. A decoded string is non-null even when empty, so it is not
            // decoded again while the same cache array stays in place.
            return aiqd[0] ?? aiqe(0, 0, 3);
        }

        /// <summary>
        /// Starts at byte 3, exactly where A() ends (0 + 3), and spans 31 bytes, so B() begins at 3
        /// + 31 = 34. Because the slices are chained like this, resizing one slice shifts every
        /// offset after it.
        /// </summary>
        public static string a() {
            return aiqd[1] ?? aiqe(1, 3, 31);
        }

        /// <summary>
        /// The slot tested by ?? and the slot passed to aiqe must be the same number. If they
        /// differed, the check would read one slot while the decoder filled another. This accessor
        /// would then decode on every call and overwrite another accessor's cached string with its
        /// own text.
        /// </summary>
        public static string B() {
            return aiqd[2] ?? aiqe(2, 34, 35);
        }

        /// <summary>
        /// Picks up at 69 = 34 + 35 from B() and runs 38 bytes, so C() starts at 107.
        /// </summary>
        public static string b() {
            return aiqd[3] ?? aiqe(3, 69, 38);
        }

        /// <summary>
        /// The accessors are declared public, but the enclosing class is internal, so they are
        /// reachable only from code that can already see the class.
        /// </summary>
        public static string C() {
            return aiqd[4] ?? aiqe(4, 107, 37);
        }

        /// <summary>
        /// A longer slice, 71 bytes from offset 144 through 214, which is why D() starts at 215.
        /// </summary>
        public static string c() {
            return aiqd[5] ?? aiqe(5, 144, 71);
        }

        public static string D() {
            return aiqd[6] ?? aiqe(6, 215, 66);
        }

        /// <summary>
        /// A one-byte slice at offset 281, so it decodes to exactly one character. That character
        /// is U+FFFD if the byte is not a complete UTF-8 sequence on its own. E() starts right
        /// after it at 282.
        /// </summary>
        public static string d() {
            return aiqd[7] ?? aiqe(7, 281, 1);
        }

        /// <summary>
        /// Four bytes from 282 (281 + 1), followed by e() at 286 and F() at 291.
        /// </summary>
        public static string E() {
            return aiqd[8] ?? aiqe(8, 282, 4);
        }

        public static string e() {
            return aiqd[9] ?? aiqe(9, 286, 5);
        }

        public static string F() {
            return aiqd[10] ?? aiqe(10, 291, 9);
        }

        public static string f() {
            return aiqd[11] ?? aiqe(11, 300, 29);
        }

        public static string G() {
            return aiqd[12] ?? aiqe(12, 329, 34);
        }

        public static string g() {
            return aiqd[13] ?? aiqe(13, 363, 19);
        }

        public static string H() {
            return aiqd[14] ?? aiqe(14, 382, 6);
        }

        public static string h() {
            return aiqd[15] ?? aiqe(15, 388, 11);
        }

        public static string I() {
            return aiqd[16] ?? aiqe(16, 399, 10);
        }

        public static string i() {
            return aiqd[17] ?? aiqe(17, 409, 27);
        }

        /// <summary>
        /// Reads 118 bytes from offset 436 through 553, the largest count in the table. The decoded
        /// string has 118 characters only if every byte is ASCII.
        /// </summary>
        public static string J() {
            return aiqd[18] ?? aiqe(18, 436, 118);
        }

        /// <summary>
        /// Begins at 554 (436 + 118) and spans 117 bytes, so K() continues at 554 + 117 = 671.
        /// </summary>
        public static string j() {
            return aiqd[19] ?? aiqe(19, 554, 117);
        }

        public static string K() {
            return aiqd[20] ?? aiqe(20, 671, 5);
        }

        public static string k() {
            return aiqd[21] ?? aiqe(21, 676, 8);
        }

        public static string L() {
            return aiqd[22] ?? aiqe(22, 684, 7);
        }

        public static string l() {
            return aiqd[23] ?? aiqe(23, 691, 13);
        }

        public static string M() {
            return aiqd[24] ?? aiqe(24, 704, 12);
        }

        public static string m() {
            return aiqd[25] ?? aiqe(25, 716, 4);
        }

        public static string N() {
            return aiqd[26] ?? aiqe(26, 720, 8);
        }

        public static string n() {
            return aiqd[27] ?? aiqe(27, 728, 7);
        }

        public static string O() {
            return aiqd[28] ?? aiqe(28, 735, 7);
        }

        public static string o() {
            return aiqd[29] ?? aiqe(29, 742, 13);
        }

        public static string P() {
            return aiqd[30] ?? aiqe(30, 755, 12);
        }

        public static string p() {
            return aiqd[31] ?? aiqe(31, 767, 11);
        }

        public static string Q() {
            return aiqd[32] ?? aiqe(32, 778, 13);
        }

        public static string q() {
            return aiqd[33] ?? aiqe(33, 791, 18);
        }

        public static string R() {
            return aiqd[34] ?? aiqe(34, 809, 11);
        }

        public static string r() {
            return aiqd[35] ?? aiqe(35, 820, 9);
        }

        public static string S() {
            return aiqd[36] ?? aiqe(36, 829, 7);
        }

        public static string s() {
            return aiqd[37] ?? aiqe(37, 836, 16);
        }

        public static string T() {
            return aiqd[38] ?? aiqe(38, 852, 16);
        }

        public static string t() {
            return aiqd[39] ?? aiqe(39, 868, 10);
        }

        public static string U() {
            return aiqd[40] ?? aiqe(40, 878, 19);
        }

        public static string u() {
            return aiqd[41] ?? aiqe(41, 897, 10);
        }

        public static string V() {
            return aiqd[42] ?? aiqe(42, 907, 16);
        }

        public static string v() {
            return aiqd[43] ?? aiqe(43, 923, 18);
        }

        public static string W() {
            return aiqd[44] ?? aiqe(44, 941, 7);
        }

        public static string w() {
            return aiqd[45] ?? aiqe(45, 948, 15);
        }

        public static string X() {
            return aiqd[46] ?? aiqe(46, 963, 11);
        }

        public static string x() {
            return aiqd[47] ?? aiqe(47, 974, 10);
        }

        public static string Y() {
            return aiqd[48] ?? aiqe(48, 984, 14);
        }

        public static string y() {
            return aiqd[49] ?? aiqe(49, 998, 15);
        }

        public static string Z() {
            return aiqd[50] ?? aiqe(50, 1013, 14);
        }

        public static string z() {
            return aiqd[51] ?? aiqe(51, 1027, 18);
        }

        /// <summary>
        /// Slot 52 starts at 1045, which is z()'s offset 1027 plus its 18 bytes. Slot numbers keep
        /// rising by one per accessor in the order the methods are declared.
        /// </summary>
        public static string aA() {
            return aiqd[52] ?? aiqe(52, 1045, 16);
        }

        public static string aa() {
            return aiqd[53] ?? aiqe(53, 1061, 14);
        }

        public static string aB() {
            return aiqd[54] ?? aiqe(54, 1075, 15);
        }

        public static string ab() {
            return aiqd[55] ?? aiqe(55, 1090, 15);
        }

        public static string aC() {
            return aiqd[56] ?? aiqe(56, 1105, 13);
        }

        public static string ac() {
            return aiqd[57] ?? aiqe(57, 1118, 20);
        }

        public static string aD() {
            return aiqd[58] ?? aiqe(58, 1138, 15);
        }

        public static string ad() {
            return aiqd[59] ?? aiqe(59, 1153, 13);
        }

        public static string aE() {
            return aiqd[60] ?? aiqe(60, 1166, 17);
        }

        public static string ae() {
            return aiqd[61] ?? aiqe(61, 1183, 7);
        }

        /// <summary>
        /// Slot 62 covers three bytes from 1190, so af() starts at 1193.
        /// </summary>
        public static string aF() {
            return aiqd[62] ?? aiqe(62, 1190, 3);
        }

        /// <summary>
        /// A two-byte slice from 1193, leaving aG() to start at 1195. It decodes to one character
        /// if the two bytes form a single two-byte UTF-8 sequence, or to two characters if both are
        /// ASCII.
        /// </summary>
        public static string af() {
            return aiqd[63] ?? aiqe(63, 1193, 2);
        }

        public static string aG() {
            return aiqd[64] ?? aiqe(64, 1195, 7);
        }

        public static string ag() {
            return aiqd[65] ?? aiqe(65, 1202, 9);
        }

        public static string aH() {
            return aiqd[66] ?? aiqe(66, 1211, 4);
        }

        public static string ah() {
            return aiqd[67] ?? aiqe(67, 1215, 8);
        }

        public static string aI() {
            return aiqd[68] ?? aiqe(68, 1223, 5);
        }

        public static string ai() {
            return aiqd[69] ?? aiqe(69, 1228, 7);
        }

        public static string aJ() {
            return aiqd[70] ?? aiqe(70, 1235, 6);
        }

        public static string aj() {
            return aiqd[71] ?? aiqe(71, 1241, 10);
        }

        public static string aK() {
            return aiqd[72] ?? aiqe(72, 1251, 9);
        }

        public static string ak() {
            return aiqd[73] ?? aiqe(73, 1260, 9);
        }

        public static string aL() {
            return aiqd[74] ?? aiqe(74, 1269, 8);
        }

        public static string al() {
            return aiqd[75] ?? aiqe(75, 1277, 7);
        }

        public static string aM() {
            return aiqd[76] ?? aiqe(76, 1284, 8);
        }

        public static string am() {
            return aiqd[77] ?? aiqe(77, 1292, 6);
        }

        public static string aN() {
            return aiqd[78] ?? aiqe(78, 1298, 9);
        }

        public static string an() {
            return aiqd[79] ?? aiqe(79, 1307, 9);
        }

        public static string aO() {
            return aiqd[80] ?? aiqe(80, 1316, 7);
        }

        public static string ao() {
            return aiqd[81] ?? aiqe(81, 1323, 8);
        }

        public static string aP() {
            return aiqd[82] ?? aiqe(82, 1331, 14);
        }

        public static string ap() {
            return aiqd[83] ?? aiqe(83, 1345, 10);
        }

        public static string aQ() {
            return aiqd[84] ?? aiqe(84, 1355, 9);
        }

        public static string aq() {
            return aiqd[85] ?? aiqe(85, 1364, 15);
        }

        public static string aR() {
            return aiqd[86] ?? aiqe(86, 1379, 10);
        }

        public static string ar() {
            return aiqd[87] ?? aiqe(87, 1389, 11);
        }

        public static string aS() {
            return aiqd[88] ?? aiqe(88, 1400, 8);
        }

        public static string @as() {
            return aiqd[89] ?? aiqe(89, 1408, 10);
        }

        public static string aT() {
            return aiqd[90] ?? aiqe(90, 1418, 12);
        }

        public static string at() {
            return aiqd[91] ?? aiqe(91, 1430, 7);
        }

        public static string aU() {
            return aiqd[92] ?? aiqe(92, 1437, 5);
        }

        public static string au() {
            return aiqd[93] ?? aiqe(93, 1442, 5);
        }

        public static string aV() {
            return aiqd[94] ?? aiqe(94, 1447, 10);
        }

        public static string av() {
            return aiqd[95] ?? aiqe(95, 1457, 14);
        }

        public static string aW() {
            return aiqd[96] ?? aiqe(96, 1471, 17);
        }

        public static string aw() {
            return aiqd[97] ?? aiqe(97, 1488, 10);
        }

        public static string aX() {
            return aiqd[98] ?? aiqe(98, 1498, 8);
        }

        public static string ax() {
            return aiqd[99] ?? aiqe(99, 1506, 6);
        }

        public static string aY() {
            return aiqd[100] ?? aiqe(100, 1512, 11);
        }

        public static string ay() {
            return aiqd[101] ?? aiqe(101, 1523, 5);
        }

        public static string aZ() {
            return aiqd[102] ?? aiqe(102, 1528, 7);
        }

        public static string az() {
            return aiqd[103] ?? aiqe(103, 1535, 8);
        }

        /// <summary>
        /// Slot 104 begins at 1543, directly after az() (1535 + 8).
        /// </summary>
        public static string BA() {
            return aiqd[104] ?? aiqe(104, 1543, 16);
        }

        public static string Ba() {
            return aiqd[105] ?? aiqe(105, 1559, 7);
        }

        public static string BB() {
            return aiqd[106] ?? aiqe(106, 1566, 11);
        }

        public static string Bb() {
            return aiqd[107] ?? aiqe(107, 1577, 14);
        }

        /// <summary>
        /// Four bytes from 1591 to 1594, so Bc() follows at 1595.
        /// </summary>
        public static string BC() {
            return aiqd[108] ?? aiqe(108, 1591, 4);
        }

        public static string Bc() {
            return aiqd[109] ?? aiqe(109, 1595, 5);
        }

        public static string BD() {
            return aiqd[110] ?? aiqe(110, 1600, 13);
        }

        public static string Bd() {
            return aiqd[111] ?? aiqe(111, 1613, 13);
        }

        public static string BE() {
            return aiqd[112] ?? aiqe(112, 1626, 9);
        }

        public static string Be() {
            return aiqd[113] ?? aiqe(113, 1635, 12);
        }

        public static string BF() {
            return aiqd[114] ?? aiqe(114, 1647, 5);
        }

        public static string Bf() {
            return aiqd[115] ?? aiqe(115, 1652, 9);
        }

        public static string BG() {
            return aiqd[116] ?? aiqe(116, 1661, 9);
        }

        public static string Bg() {
            return aiqd[117] ?? aiqe(117, 1670, 9);
        }

        public static string BH() {
            return aiqd[118] ?? aiqe(118, 1679, 6);
        }

        public static string Bh() {
            return aiqd[119] ?? aiqe(119, 1685, 15);
        }

        public static string BI() {
            return aiqd[120] ?? aiqe(120, 1700, 6);
        }

        public static string Bi() {
            return aiqd[121] ?? aiqe(121, 1706, 6);
        }

        public static string BJ() {
            return aiqd[122] ?? aiqe(122, 1712, 4);
        }

        public static string Bj() {
            return aiqd[123] ?? aiqe(123, 1716, 6);
        }

        public static string BK() {
            return aiqd[124] ?? aiqe(124, 1722, 13);
        }

        public static string Bk() {
            return aiqd[125] ?? aiqe(125, 1735, 11);
        }

        public static string BL() {
            return aiqd[126] ?? aiqe(126, 1746, 11);
        }

        public static string Bl() {
            return aiqd[127] ?? aiqe(127, 1757, 14);
        }

        public static string BM() {
            return aiqd[128] ?? aiqe(128, 1771, 8);
        }

        public static string Bm() {
            return aiqd[129] ?? aiqe(129, 1779, 9);
        }

        public static string BN() {
            return aiqd[130] ?? aiqe(130, 1788, 17);
        }

        public static string Bn() {
            return aiqd[131] ?? aiqe(131, 1805, 13);
        }

        public static string BO() {
            return aiqd[132] ?? aiqe(132, 1818, 14);
        }

        public static string Bo() {
            return aiqd[133] ?? aiqe(133, 1832, 15);
        }

        public static string BP() {
            return aiqd[134] ?? aiqe(134, 1847, 17);
        }

        public static string Bp() {
            return aiqd[135] ?? aiqe(135, 1864, 10);
        }

        public static string BQ() {
            return aiqd[136] ?? aiqe(136, 1874, 7);
        }

        public static string Bq() {
            return aiqd[137] ?? aiqe(137, 1881, 17);
        }

        public static string BR() {
            return aiqd[138] ?? aiqe(138, 1898, 16);
        }

        /// <summary>
        /// Runs 22 bytes from 1914, ending at 1935.
        /// </summary>
        public static string Br() {
            return aiqd[139] ?? aiqe(139, 1914, 22);
        }

        /// <summary>
        /// Takes 27 bytes from 1936 (1914 + 22) through 1962, and Bs() picks up at 1963.
        /// </summary>
        public static string BS() {
            return aiqd[140] ?? aiqe(140, 1936, 27);
        }

        public static string Bs() {
            return aiqd[141] ?? aiqe(141, 1963, 9);
        }

        public static string BT() {
            return aiqd[142] ?? aiqe(142, 1972, 16);
        }

        public static string Bt() {
            return aiqd[143] ?? aiqe(143, 1988, 13);
        }

        public static string BU() {
            return aiqd[144] ?? aiqe(144, 2001, 18);
        }

        public static string Bu() {
            return aiqd[145] ?? aiqe(145, 2019, 14);
        }

        public static string BV() {
            return aiqd[146] ?? aiqe(146, 2033, 9);
        }

        public static string Bv() {
            return aiqd[147] ?? aiqe(147, 2042, 16);
        }

        public static string BW() {
            return aiqd[148] ?? aiqe(148, 2058, 6);
        }

        public static string Bw() {
            return aiqd[149] ?? aiqe(149, 2064, 10);
        }

        public static string BX() {
            return aiqd[150] ?? aiqe(150, 2074, 16);
        }

        public static string Bx() {
            return aiqd[151] ?? aiqe(151, 2090, 13);
        }

        public static string BY() {
            return aiqd[152] ?? aiqe(152, 2103, 9);
        }

        public static string By() {
            return aiqd[153] ?? aiqe(153, 2112, 11);
        }

        public static string BZ() {
            return aiqd[154] ?? aiqe(154, 2123, 12);
        }

        public static string Bz() {
            return aiqd[155] ?? aiqe(155, 2135, 4);
        }

        public static string bA() {
            return aiqd[156] ?? aiqe(156, 2139, 7);
        }

        public static string ba() {
            return aiqd[157] ?? aiqe(157, 2146, 8);
        }

        public static string bB() {
            return aiqd[158] ?? aiqe(158, 2154, 17);
        }

        public static string bb() {
            return aiqd[159] ?? aiqe(159, 2171, 11);
        }

        public static string bC() {
            return aiqd[160] ?? aiqe(160, 2182, 9);
        }

        public static string bc() {
            return aiqd[161] ?? aiqe(161, 2191, 9);
        }

        public static string bD() {
            return aiqd[162] ?? aiqe(162, 2200, 11);
        }

        public static string bd() {
            return aiqd[163] ?? aiqe(163, 2211, 10);
        }

        public static string bE() {
            return aiqd[164] ?? aiqe(164, 2221, 8);
        }

        public static string be() {
            return aiqd[165] ?? aiqe(165, 2229, 11);
        }

        public static string bF() {
            return aiqd[166] ?? aiqe(166, 2240, 12);
        }

        public static string bf() {
            return aiqd[167] ?? aiqe(167, 2252, 14);
        }

        public static string bG() {
            return aiqd[168] ?? aiqe(168, 2266, 13);
        }

        public static string bg() {
            return aiqd[169] ?? aiqe(169, 2279, 13);
        }

        public static string bH() {
            return aiqd[170] ?? aiqe(170, 2292, 11);
        }

        public static string bh() {
            return aiqd[171] ?? aiqe(171, 2303, 20);
        }

        public static string bI() {
            return aiqd[172] ?? aiqe(172, 2323, 22);
        }

        public static string bi() {
            return aiqd[173] ?? aiqe(173, 2345, 11);
        }

        public static string bJ() {
            return aiqd[174] ?? aiqe(174, 2356, 11);
        }

        public static string bj() {
            return aiqd[175] ?? aiqe(175, 2367, 10);
        }

        public static string bK() {
            return aiqd[176] ?? aiqe(176, 2377, 8);
        }

        public static string bk() {
            return aiqd[177] ?? aiqe(177, 2385, 12);
        }

        public static string bL() {
            return aiqd[178] ?? aiqe(178, 2397, 8);
        }

        public static string bl() {
            return aiqd[179] ?? aiqe(179, 2405, 8);
        }

        public static string bM() {
            return aiqd[180] ?? aiqe(180, 2413, 10);
        }

        public static string bm() {
            return aiqd[181] ?? aiqe(181, 2423, 6);
        }

        public static string bN() {
            return aiqd[182] ?? aiqe(182, 2429, 12);
        }

        public static string bn() {
            return aiqd[183] ?? aiqe(183, 2441, 8);
        }

        public static string bO() {
            return aiqd[184] ?? aiqe(184, 2449, 15);
        }

        public static string bo() {
            return aiqd[185] ?? aiqe(185, 2464, 13);
        }

        public static string bP() {
            return aiqd[186] ?? aiqe(186, 2477, 4);
        }

        public static string bp() {
            return aiqd[187] ?? aiqe(187, 2481, 7);
        }

        public static string bQ() {
            return aiqd[188] ?? aiqe(188, 2488, 11);
        }

        public static string bq() {
            return aiqd[189] ?? aiqe(189, 2499, 10);
        }

        public static string bR() {
            return aiqd[190] ?? aiqe(190, 2509, 12);
        }

        public static string br() {
            return aiqd[191] ?? aiqe(191, 2521, 17);
        }

        public static string bS() {
            return aiqd[192] ?? aiqe(192, 2538, 14);
        }

        /// <summary>
        /// First of three consecutive 20-byte slices: bs() at 2552, bT() at 2572 and bt() at 2592,
        /// so bU() starts at 2612. Equal byte counts do not guarantee equal string lengths once
        /// decoded.
        /// </summary>
        public static string bs() {
            return aiqd[193] ?? aiqe(193, 2552, 20);
        }

        public static string bT() {
            return aiqd[194] ?? aiqe(194, 2572, 20);
        }

        public static string bt() {
            return aiqd[195] ?? aiqe(195, 2592, 20);
        }

        public static string bU() {
            return aiqd[196] ?? aiqe(196, 2612, 18);
        }

        public static string bu() {
            return aiqd[197] ?? aiqe(197, 2630, 12);
        }

        public static string bV() {
            return aiqd[198] ?? aiqe(198, 2642, 13);
        }

        public static string bv() {
            return aiqd[199] ?? aiqe(199, 2655, 13);
        }

        public static string bW() {
            return aiqd[200] ?? aiqe(200, 2668, 13);
        }

        public static string bw() {
            return aiqd[201] ?? aiqe(201, 2681, 11);
        }

        /// <summary>
        /// Spans 24 bytes from 2692, so bx() starts at 2716.
        /// </summary>
        public static string bX() {
            return aiqd[202] ?? aiqe(202, 2692, 24);
        }

        public static string bx() {
            return aiqd[203] ?? aiqe(203, 2716, 15);
        }

        public static string bY() {
            return aiqd[204] ?? aiqe(204, 2731, 6);
        }

        public static string by() {
            return aiqd[205] ?? aiqe(205, 2737, 14);
        }

        public static string bZ() {
            return aiqd[206] ?? aiqe(206, 2751, 15);
        }

        public static string bz() {
            return aiqd[207] ?? aiqe(207, 2766, 18);
        }

        /// <summary>
        /// Slot 208 starts at 2784, which is bz()'s offset 2766 plus 18.
        /// </summary>
        public static string CA() {
            return aiqd[208] ?? aiqe(208, 2784, 11);
        }

        public static string Ca() {
            return aiqd[209] ?? aiqe(209, 2795, 9);
        }

        public static string CB() {
            return aiqd[210] ?? aiqe(210, 2804, 13);
        }

        public static string Cb() {
            return aiqd[211] ?? aiqe(211, 2817, 15);
        }

        public static string CC() {
            return aiqd[212] ?? aiqe(212, 2832, 15);
        }

        public static string Cc() {
            return aiqd[213] ?? aiqe(213, 2847, 14);
        }

        public static string CD() {
            return aiqd[214] ?? aiqe(214, 2861, 10);
        }

        public static string Cd() {
            return aiqd[215] ?? aiqe(215, 2871, 8);
        }

        public static string CE() {
            return aiqd[216] ?? aiqe(216, 2879, 8);
        }

        public static string Ce() {
            return aiqd[217] ?? aiqe(217, 2887, 9);
        }

        public static string CF() {
            return aiqd[218] ?? aiqe(218, 2896, 15);
        }

        public static string Cf() {
            return aiqd[219] ?? aiqe(219, 2911, 13);
        }

        public static string CG() {
            return aiqd[220] ?? aiqe(220, 2924, 7);
        }

        public static string Cg() {
            return aiqd[221] ?? aiqe(221, 2931, 10);
        }

        public static string CH() {
            return aiqd[222] ?? aiqe(222, 2941, 10);
        }

        public static string Ch() {
            return aiqd[223] ?? aiqe(223, 2951, 14);
        }

        public static string CI() {
            return aiqd[224] ?? aiqe(224, 2965, 11);
        }

        public static string Ci() {
            return aiqd[225] ?? aiqe(225, 2976, 11);
        }

        public static string CJ() {
            return aiqd[226] ?? aiqe(226, 2987, 11);
        }

        public static string Cj() {
            return aiqd[227] ?? aiqe(227, 2998, 7);
        }

        public static string CK() {
            return aiqd[228] ?? aiqe(228, 3005, 11);
        }

        public static string Ck() {
            return aiqd[229] ?? aiqe(229, 3016, 11);
        }

        public static string CL() {
            return aiqd[230] ?? aiqe(230, 3027, 14);
        }

        public static string Cl() {
            return aiqd[231] ?? aiqe(231, 3041, 12);
        }

        public static string CM() {
            return aiqd[232] ?? aiqe(232, 3053, 7);
        }

        public static string Cm() {
            return aiqd[233] ?? aiqe(233, 3060, 10);
        }

        public static string CN() {
            return aiqd[234] ?? aiqe(234, 3070, 6);
        }

        public static string Cn() {
            return aiqd[235] ?? aiqe(235, 3076, 10);
        }

        public static string CO() {
            return aiqd[236] ?? aiqe(236, 3086, 7);
        }

        public static string Co() {
            return aiqd[237] ?? aiqe(237, 3093, 11);
        }

        public static string CP() {
            return aiqd[238] ?? aiqe(238, 3104, 14);
        }

        public static string Cp() {
            return aiqd[239] ?? aiqe(239, 3118, 11);
        }

        public static string CQ() {
            return aiqd[240] ?? aiqe(240, 3129, 12);
        }

        public static string Cq() {
            return aiqd[241] ?? aiqe(241, 3141, 11);
        }

        public static string CR() {
            return aiqd[242] ?? aiqe(242, 3152, 14);
        }

        public static string Cr() {
            return aiqd[243] ?? aiqe(243, 3166, 4);
        }

        public static string CS() {
            return aiqd[244] ?? aiqe(244, 3170, 8);
        }

        public static string Cs() {
            return aiqd[245] ?? aiqe(245, 3178, 5);
        }

        public static string CT() {
            return aiqd[246] ?? aiqe(246, 3183, 9);
        }

        public static string Ct() {
            return aiqd[247] ?? aiqe(247, 3192, 10);
        }

        public static string CU() {
            return aiqd[248] ?? aiqe(248, 3202, 11);
        }

        public static string Cu() {
            return aiqd[249] ?? aiqe(249, 3213, 12);
        }

        public static string CV() {
            return aiqd[250] ?? aiqe(250, 3225, 15);
        }

        public static string Cv() {
            return aiqd[251] ?? aiqe(251, 3240, 13);
        }

        public static string CW() {
            return aiqd[252] ?? aiqe(252, 3253, 9);
        }

        public static string Cw() {
            return aiqd[253] ?? aiqe(253, 3262, 10);
        }

        public static string CX() {
            return aiqd[254] ?? aiqe(254, 3272, 7);
        }

        /// <summary>
        /// Slot 255 sits at offset 3279, right after CX()'s seven bytes from 3272. Slot numbers are
        /// plain int indexes into the cache, so passing 255 changes nothing in how the cache is
        /// addressed.
        /// </summary>
        public static string Cx() {
            return aiqd[255] ?? aiqe(255, 3279, 11);
        }

        public static string CY() {
            return aiqd[256] ?? aiqe(256, 3290, 11);
        }

        public static string Cy() {
            return aiqd[257] ?? aiqe(257, 3301, 13);
        }

        public static string CZ() {
            return aiqd[258] ?? aiqe(258, 3314, 12);
        }

        public static string Cz() {
            return aiqd[259] ?? aiqe(259, 3326, 10);
        }

        /// <summary>
        /// Slot 260 starts at 3336, following Cz()'s ten bytes from 3326.
        /// </summary>
        public static string cA() {
            return aiqd[260] ?? aiqe(260, 3336, 18);
        }

        public static string ca() {
            return aiqd[261] ?? aiqe(261, 3354, 17);
        }

        public static string cB() {
            return aiqd[262] ?? aiqe(262, 3371, 12);
        }

        public static string cb() {
            return aiqd[263] ?? aiqe(263, 3383, 12);
        }

        public static string cC() {
            return aiqd[264] ?? aiqe(264, 3395, 7);
        }

        public static string cc() {
            return aiqd[265] ?? aiqe(265, 3402, 12);
        }

        public static string cD() {
            return aiqd[266] ?? aiqe(266, 3414, 4);
        }

        public static string cd() {
            return aiqd[267] ?? aiqe(267, 3418, 8);
        }

        public static string cE() {
            return aiqd[268] ?? aiqe(268, 3426, 10);
        }

        public static string ce() {
            return aiqd[269] ?? aiqe(269, 3436, 10);
        }

        public static string cF() {
            return aiqd[270] ?? aiqe(270, 3446, 7);
        }

        public static string cf() {
            return aiqd[271] ?? aiqe(271, 3453, 14);
        }

        public static string cG() {
            return aiqd[272] ?? aiqe(272, 3467, 11);
        }

        public static string cg() {
            return aiqd[273] ?? aiqe(273, 3478, 15);
        }

        public static string cH() {
            return aiqd[274] ?? aiqe(274, 3493, 17);
        }

        public static string ch() {
            return aiqd[275] ?? aiqe(275, 3510, 12);
        }

        public static string cI() {
            return aiqd[276] ?? aiqe(276, 3522, 5);
        }

        public static string ci() {
            return aiqd[277] ?? aiqe(277, 3527, 8);
        }

        public static string cJ() {
            return aiqd[278] ?? aiqe(278, 3535, 7);
        }

        public static string cj() {
            return aiqd[279] ?? aiqe(279, 3542, 15);
        }

        /// <summary>
        /// Two four-byte slices sit back to back here: cK() at 3557 and ck() at 3561, so cL()
        /// starts at 3565.
        /// </summary>
        public static string cK() {
            return aiqd[280] ?? aiqe(280, 3557, 4);
        }

        public static string ck() {
            return aiqd[281] ?? aiqe(281, 3561, 4);
        }

        public static string cL() {
            return aiqd[282] ?? aiqe(282, 3565, 8);
        }

        public static string cl() {
            return aiqd[283] ?? aiqe(283, 3573, 8);
        }

        public static string cM() {
            return aiqd[284] ?? aiqe(284, 3581, 10);
        }

        public static string cm() {
            return aiqd[285] ?? aiqe(285, 3591, 7);
        }

        public static string cN() {
            return aiqd[286] ?? aiqe(286, 3598, 9);
        }

        /// <summary>
        /// Two 19-byte slices in a row, cn() at 3607 and cO() at 3626, so co() starts at 3645.
        /// </summary>
        public static string cn() {
            return aiqd[287] ?? aiqe(287, 3607, 19);
        }

        public static string cO() {
            return aiqd[288] ?? aiqe(288, 3626, 19);
        }

        public static string co() {
            return aiqd[289] ?? aiqe(289, 3645, 10);
        }

        public static string cP() {
            return aiqd[290] ?? aiqe(290, 3655, 11);
        }

        public static string cp() {
            return aiqd[291] ?? aiqe(291, 3666, 10);
        }

        public static string cQ() {
            return aiqd[292] ?? aiqe(292, 3676, 5);
        }

        public static string cq() {
            return aiqd[293] ?? aiqe(293, 3681, 14);
        }

        public static string cR() {
            return aiqd[294] ?? aiqe(294, 3695, 7);
        }

        public static string cr() {
            return aiqd[295] ?? aiqe(295, 3702, 13);
        }

        public static string cS() {
            return aiqd[296] ?? aiqe(296, 3715, 8);
        }

        public static string cs() {
            return aiqd[297] ?? aiqe(297, 3723, 12);
        }

        public static string cT() {
            return aiqd[298] ?? aiqe(298, 3735, 10);
        }

        public static string ct() {
            return aiqd[299] ?? aiqe(299, 3745, 9);
        }

        public static string cU() {
            return aiqd[300] ?? aiqe(300, 3754, 9);
        }

        public static string cu() {
            return aiqd[301] ?? aiqe(301, 3763, 6);
        }

        public static string cV() {
            return aiqd[302] ?? aiqe(302, 3769, 7);
        }

        public static string cv() {
            return aiqd[303] ?? aiqe(303, 3776, 13);
        }

        public static string cW() {
            return aiqd[304] ?? aiqe(304, 3789, 13);
        }

        public static string cw() {
            return aiqd[305] ?? aiqe(305, 3802, 14);
        }

        public static string cX() {
            return aiqd[306] ?? aiqe(306, 3816, 13);
        }

        public static string cx() {
            return aiqd[307] ?? aiqe(307, 3829, 8);
        }

        public static string cY() {
            return aiqd[308] ?? aiqe(308, 3837, 9);
        }

        public static string cy() {
            return aiqd[309] ?? aiqe(309, 3846, 9);
        }

        public static string cZ() {
            return aiqd[310] ?? aiqe(310, 3855, 17);
        }

        public static string cz() {
            return aiqd[311] ?? aiqe(311, 3872, 15);
        }

        /// <summary>
        /// Slot 312 starts at 3887, which is cz()'s offset 3872 plus its 15 bytes.
        /// </summary>
        public static string DA() {
            return aiqd[312] ?? aiqe(312, 3887, 11);
        }

        public static string Da() {
            return aiqd[313] ?? aiqe(313, 3898, 13);
        }

        public static string DB() {
            return aiqd[314] ?? aiqe(314, 3911, 14);
        }

        public static string Db() {
            return aiqd[315] ?? aiqe(315, 3925, 12);
        }

        public static string DC() {
            return aiqd[316] ?? aiqe(316, 3937, 5);
        }

        public static string Dc() {
            return aiqd[317] ?? aiqe(317, 3942, 11);
        }

        public static string DD() {
            return aiqd[318] ?? aiqe(318, 3953, 12);
        }

        public static string Dd() {
            return aiqd[319] ?? aiqe(319, 3965, 12);
        }

        public static string DE() {
            return aiqd[320] ?? aiqe(320, 3977, 13);
        }

        public static string De() {
            return aiqd[321] ?? aiqe(321, 3990, 12);
        }

        public static string DF() {
            return aiqd[322] ?? aiqe(322, 4002, 11);
        }

        public static string Df() {
            return aiqd[323] ?? aiqe(323, 4013, 4);
        }

        public static string DG() {
            return aiqd[324] ?? aiqe(324, 4017, 8);
        }

        public static string Dg() {
            return aiqd[325] ?? aiqe(325, 4025, 8);
        }

        public static string DH() {
            return aiqd[326] ?? aiqe(326, 4033, 9);
        }

        public static string Dh() {
            return aiqd[327] ?? aiqe(327, 4042, 15);
        }

        public static string DI() {
            return aiqd[328] ?? aiqe(328, 4057, 8);
        }

        public static string Di() {
            return aiqd[329] ?? aiqe(329, 4065, 7);
        }

        public static string DJ() {
            return aiqd[330] ?? aiqe(330, 4072, 12);
        }

        public static string Dj() {
            return aiqd[331] ?? aiqe(331, 4084, 9);
        }

        public static string DK() {
            return aiqd[332] ?? aiqe(332, 4093, 10);
        }

        public static string Dk() {
            return aiqd[333] ?? aiqe(333, 4103, 7);
        }

        /// <summary>
        /// Ten bytes from 4110, right after Dk()'s seven bytes from 4103, ending at 4119.
        /// </summary>
        public static string DL() {
            return aiqd[334] ?? aiqe(334, 4110, 10);
        }

        /// <summary>
        /// Reads the final slot, 335, and the last three bytes the table uses, offsets 4120 to
        /// 4122. An accessor added after it would take slot 336 and offset 4123. Both arrays would
        /// then have to grow to cover that slot and those bytes.
        /// </summary>
        public static string Dl() {
            // Three bytes decode to between one and three characters, depending on how many UTF-8
            // sequences they hold.
            return aiqd[335] ?? aiqe(335, 4120, 3);
        }
    }
}

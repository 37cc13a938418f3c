/*
 * Serves a fixed set of strings stored as UTF-8 bytes in one shared array, each reached through a
 * numbered accessor that returns a cached string once one exists. An accessor reads its own slot
 * in Cache and, only while that slot is still null, calls Decode with the same index plus a byte
 * offset and byte length into Data. Decode turns that byte range into a string, stores it in the
 * slot and returns it, so later calls for that index skip decoding. Data and Cache must both be
 * assigned before the first accessor runs, with Cache long enough for index 374 and Data covering
 * every range that is requested. No locking is used, so concurrent first calls for one index may
 * each decode it.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Galvotec.Pos.Licensing
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    internal partial class StringTable
    {
        /// <summary>
        /// Returns entry 0, the bytes from offset 0 up to but not including offset 80 of Data. The
        /// null-coalescing operator reads Cache[0] first. On the first call that slot is null, so
        /// Decode(0, 0, 80) fills it. After that, the cached string comes back without touching
        /// Data. The id argument must equal the index read here. If it did not, Decode would fill a
        /// different slot and this entry would be decoded again on every call.
        /// </summary>
        public static string String0()
        {
            return StringTable.Cache[0] ?? StringTable.Decode(0, 0, 80);
        }

        /// <summary>
        /// Entry 1 is a single byte at offset 80, directly after entry 0's range of 0 plus 80
        /// bytes. One byte decodes to at most one character. A byte that is not a complete UTF-8
        /// sequence on its own comes back as U+FFFD under Encoding.UTF8's default replacement
        /// fallback.
        /// </summary>
        public static string String1()
        {
            return StringTable.Cache[1] ?? StringTable.Decode(1, 80, 1);
        }

        /// <summary>
        /// Starts at 81, which is entry 1's offset 80 plus its length 1, and covers bytes 81, 82
        /// and 83. The next entry then begins at 84.
        /// </summary>
        public static string String2()
        {
            return StringTable.Cache[2] ?? StringTable.Decode(2, 81, 3);
        }

        /// <summary>
        /// Six bytes from offset 84 give a string of at most six characters. It has fewer if some
        /// bytes form multi-byte UTF-8 sequences, because the length counts bytes, not characters.
        /// </summary>
        public static string String3()
        {
            return StringTable.Cache[3] ?? StringTable.Decode(3, 84, 6);
        }

        /// <summary>
        /// Three bytes at 90 follow entry 3's six bytes at 84, since 84 + 6 = 90. Whether they
        /// decode to three characters or one depends on the bytes, because UTF-8 uses one to four
        /// bytes per character.
        /// </summary>
        public static string String4()
        {
            return StringTable.Cache[4] ?? StringTable.Decode(4, 90, 3);
        }

        /// <summary>
        /// Covers bytes 93 through 119, which is 27 bytes, and entry 6 starts at 120 to match.
        /// Moving this range without adjusting the following offsets would make two entries overlap
        /// or leave a gap between them.
        /// </summary>
        public static string String5()
        {
            return StringTable.Cache[5] ?? StringTable.Decode(5, 93, 27);
        }

        public static string String6()
        {
            return StringTable.Cache[6] ?? StringTable.Decode(6, 120, 20);
        }

        public static string String7()
        {
            return StringTable.Cache[7] ?? StringTable.Decode(7, 140, 4);
        }

        /// <summary>
        /// Eleven bytes from 144 end just before 155, which is the offset entry 9 passes.
        /// </summary>
        public static string String8()
        {
            return StringTable.Cache[8] ?? StringTable.Decode(8, 144, 11);
        }

        public static string String9()
        {
            return StringTable.Cache[9] ?? StringTable.Decode(9, 155, 5);
        }

        /// <summary>
        /// A second call returns the same string instance stored in Cache[10], not a fresh decode,
        /// as long as the slot is not reset to null.
        /// </summary>
        public static string String10()
        {
            return StringTable.Cache[10] ?? StringTable.Decode(10, 160, 17);
        }

        public static string String11()
        {
            return StringTable.Cache[11] ?? StringTable.Decode(11, 177, 23);
        }

        public static string String12()
        {
            return StringTable.Cache[12] ?? StringTable.Decode(12, 200, 15);
        }

        public static string String13()
        {
            return StringTable.Cache[13] ?? StringTable.Decode(13, 215, 3);
        }

        public static string String14()
        {
            return StringTable.Cache[14] ?? StringTable.Decode(14, 218, 9);
        }

        public static string String15()
        {
            return StringTable.Cache[15] ?? StringTable.Decode(15, 227, 18);
        }

        public static string String16()
        {
            return StringTable.Cache[16] ?? StringTable.Decode(16, 245, 21);
        }

        public static string String17()
        {
            return StringTable.Cache[17] ?? StringTable.Decode(17, 266, 10);
        }

        public static string String18()
        {
            return StringTable.Cache[18] ?? StringTable.Decode(18, 276, 16);
        }

        public static string String19()
        {
            return StringTable.Cache[19] ?? StringTable.Decode(19, 292, 18);
        }

        /// <summary>
        /// Offset 310 follows entry 19's 292 plus 18. Offsets are absolute positions in Data, not
        /// positions relative to the previous entry. Inserting bytes into the middle of Data
        /// therefore means shifting the offset of each later entry by the inserted byte count.
        /// </summary>
        public static string String20()
        {
            return StringTable.Cache[20] ?? StringTable.Decode(20, 310, 23);
        }

        public static string String21()
        {
            return StringTable.Cache[21] ?? StringTable.Decode(21, 333, 14);
        }

        /// <summary>
        /// Once Cache[22] holds a value, a call costs one array read and one null check. The UTF-8
        /// decode of these 22 bytes from 347 happens only on a call that finds the slot null.
        /// </summary>
        public static string String22()
        {
            return StringTable.Cache[22] ?? StringTable.Decode(22, 347, 22);
        }

        public static string String23()
        {
            return StringTable.Cache[23] ?? StringTable.Decode(23, 369, 24);
        }

        public static string String24()
        {
            return StringTable.Cache[24] ?? StringTable.Decode(24, 393, 16);
        }

        public static string String25()
        {
            return StringTable.Cache[25] ?? StringTable.Decode(25, 409, 30);
        }

        public static string String26()
        {
            return StringTable.Cache[26] ?? StringTable.Decode(26, 439, 13);
        }

        public static string String27()
        {
            return StringTable.Cache[27] ?? StringTable.Decode(27, 452, 8);
        }

        public static string String28()
        {
            return StringTable.Cache[28] ?? StringTable.Decode(28, 460, 12);
        }

        public static string String29()
        {
            return StringTable.Cache[29] ?? StringTable.Decode(29, 472, 17);
        }

        public static string String30()
        {
            return StringTable.Cache[30] ?? StringTable.Decode(30, 489, 12);
        }

        public static string String31()
        {
            return StringTable.Cache[31] ?? StringTable.Decode(31, 501, 12);
        }

        public static string String32()
        {
            return StringTable.Cache[32] ?? StringTable.Decode(32, 513, 13);
        }

        public static string String33()
        {
            return StringTable.Cache[33] ?? StringTable.Decode(33, 526, 23);
        }

        public static string String34()
        {
            return StringTable.Cache[34] ?? StringTable.Decode(34, 549, 16);
        }

        public static string String35()
        {
            return StringTable.Cache[35] ?? StringTable.Decode(35, 565, 16);
        }

        public static string String36()
        {
            return StringTable.Cache[36] ?? StringTable.Decode(36, 581, 18);
        }

        public static string String37()
        {
            return StringTable.Cache[37] ?? StringTable.Decode(37, 599, 17);
        }

        public static string String38()
        {
            return StringTable.Cache[38] ?? StringTable.Decode(38, 616, 17);
        }

        public static string String39()
        {
            return StringTable.Cache[39] ?? StringTable.Decode(39, 633, 17);
        }

        public static string String40()
        {
            return StringTable.Cache[40] ?? StringTable.Decode(40, 650, 12);
        }

        public static string String41()
        {
            return StringTable.Cache[41] ?? StringTable.Decode(41, 662, 16);
        }

        public static string String42()
        {
            return StringTable.Cache[42] ?? StringTable.Decode(42, 678, 15);
        }

        public static string String43()
        {
            return StringTable.Cache[43] ?? StringTable.Decode(43, 693, 9);
        }

        public static string String44()
        {
            return StringTable.Cache[44] ?? StringTable.Decode(44, 702, 11);
        }

        public static string String45()
        {
            return StringTable.Cache[45] ?? StringTable.Decode(45, 713, 21);
        }

        public static string String46()
        {
            return StringTable.Cache[46] ?? StringTable.Decode(46, 734, 21);
        }

        public static string String47()
        {
            return StringTable.Cache[47] ?? StringTable.Decode(47, 755, 20);
        }

        public static string String48()
        {
            return StringTable.Cache[48] ?? StringTable.Decode(48, 775, 15);
        }

        public static string String49()
        {
            return StringTable.Cache[49] ?? StringTable.Decode(49, 790, 9);
        }

        public static string String50()
        {
            return StringTable.Cache[50] ?? StringTable.Decode(50, 799, 11);
        }

        /// <summary>
        /// Entries 51 and 52 are both 10 bytes, at 810 and 820. Equal lengths say nothing about
        /// equal content, because each accessor reads its own range.
        /// </summary>
        public static string String51()
        {
            return StringTable.Cache[51] ?? StringTable.Decode(51, 810, 10);
        }

        public static string String52()
        {
            return StringTable.Cache[52] ?? StringTable.Decode(52, 820, 10);
        }

        public static string String53()
        {
            return StringTable.Cache[53] ?? StringTable.Decode(53, 830, 12);
        }

        public static string String54()
        {
            return StringTable.Cache[54] ?? StringTable.Decode(54, 842, 14);
        }

        public static string String55()
        {
            return StringTable.Cache[55] ?? StringTable.Decode(55, 856, 19);
        }

        public static string String56()
        {
            return StringTable.Cache[56] ?? StringTable.Decode(56, 875, 23);
        }

        /// <summary>
        /// A longer entry: 76 bytes from 898, ending just before 974, where entry 58 begins.
        /// </summary>
        public static string String57()
        {
            return StringTable.Cache[57] ?? StringTable.Decode(57, 898, 76);
        }

        public static string String58()
        {
            return StringTable.Cache[58] ?? StringTable.Decode(58, 974, 82);
        }

        /// <summary>
        /// Entries 59 and 60 run 31 and 32 bytes. 1056 + 31 = 1087 and 1087 + 32 = 1119, which is
        /// the offset of entry 61.
        /// </summary>
        public static string String59()
        {
            return StringTable.Cache[59] ?? StringTable.Decode(59, 1056, 31);
        }

        public static string String60()
        {
            return StringTable.Cache[60] ?? StringTable.Decode(60, 1087, 32);
        }

        public static string String61()
        {
            return StringTable.Cache[61] ?? StringTable.Decode(61, 1119, 69);
        }

        /// <summary>
        /// 133 bytes from 1188 end at 1321, the offset of entry 63. Decode converts the whole range
        /// in one GetString call, so a long entry costs a single pass over its bytes, and only on a
        /// call that misses the cache.
        /// </summary>
        public static string String62()
        {
            return StringTable.Cache[62] ?? StringTable.Decode(62, 1188, 133);
        }

        public static string String63()
        {
            return StringTable.Cache[63] ?? StringTable.Decode(63, 1321, 19);
        }

        public static string String64()
        {
            return StringTable.Cache[64] ?? StringTable.Decode(64, 1340, 8);
        }

        public static string String65()
        {
            return StringTable.Cache[65] ?? StringTable.Decode(65, 1348, 11);
        }

        public static string String66()
        {
            return StringTable.Cache[66] ?? StringTable.Decode(66, 1359, 11);
        }

        public static string String67()
        {
            return StringTable.Cache[67] ?? StringTable.Decode(67, 1370, 15);
        }

        public static string String68()
        {
            return StringTable.Cache[68] ?? StringTable.Decode(68, 1385, 13);
        }

        public static string String69()
        {
            return StringTable.Cache[69] ?? StringTable.Decode(69, 1398, 12);
        }

        public static string String70()
        {
            return StringTable.Cache[70] ?? StringTable.Decode(70, 1410, 11);
        }

        public static string String71()
        {
            return StringTable.Cache[71] ?? StringTable.Decode(71, 1421, 11);
        }

        /// <summary>
        /// A length of 0 makes Decode call GetString with a count of zero, which returns an empty
        /// string rather than null. Because the stored value is not null, the ?? on later calls
        /// returns it from Cache[72] instead of decoding again. Its offset 1432 equals entry 71's
        /// 1421 plus 11. Entry 73 starts at the same 1432, so the two share a start without
        /// overlapping.
        /// </summary>
        public static string String72()
        {
            return StringTable.Cache[72] ?? StringTable.Decode(72, 1432, 0);
        }

        /// <summary>
        /// Shares offset 1432 with the zero-length entry 72 and runs for 119 bytes to 1551, where
        /// entry 74 starts.
        /// </summary>
        public static string String73()
        {
            return StringTable.Cache[73] ?? StringTable.Decode(73, 1432, 119);
        }

        public static string String74()
        {
            return StringTable.Cache[74] ?? StringTable.Decode(74, 1551, 117);
        }

        /// <summary>
        /// At 172 bytes this is the longest range among the accessors here, spanning 1668 to 1839
        /// inclusive. Entry 76 begins at 1840, which is 1668 + 172.
        /// </summary>
        public static string String75()
        {
            return StringTable.Cache[75] ?? StringTable.Decode(75, 1668, 172);
        }

        /// <summary>
        /// Two bytes at 1840 are followed by the one-byte entry 77 at 1842 and the four-byte entry
        /// 78 at 1843. These small entries are packed with no gaps between them.
        /// </summary>
        public static string String76()
        {
            return StringTable.Cache[76] ?? StringTable.Decode(76, 1840, 2);
        }

        public static string String77()
        {
            return StringTable.Cache[77] ?? StringTable.Decode(77, 1842, 1);
        }

        public static string String78()
        {
            return StringTable.Cache[78] ?? StringTable.Decode(78, 1843, 4);
        }

        public static string String79()
        {
            return StringTable.Cache[79] ?? StringTable.Decode(79, 1847, 3);
        }

        /// <summary>
        /// 137 bytes from 1850. 1850 + 137 = 1987, which is entry 81's offset.
        /// </summary>
        public static string String80()
        {
            return StringTable.Cache[80] ?? StringTable.Decode(80, 1850, 137);
        }

        public static string String81()
        {
            return StringTable.Cache[81] ?? StringTable.Decode(81, 1987, 132);
        }

        /// <summary>
        /// Entries 82 and 83 take five bytes each, at 2119 and 2124, and entry 84 follows at 2129.
        /// </summary>
        public static string String82()
        {
            return StringTable.Cache[82] ?? StringTable.Decode(82, 2119, 5);
        }

        public static string String83()
        {
            return StringTable.Cache[83] ?? StringTable.Decode(83, 2124, 5);
        }

        public static string String84()
        {
            return StringTable.Cache[84] ?? StringTable.Decode(84, 2129, 4);
        }

        public static string String85()
        {
            return StringTable.Cache[85] ?? StringTable.Decode(85, 2133, 8);
        }

        public static string String86()
        {
            return StringTable.Cache[86] ?? StringTable.Decode(86, 2141, 7);
        }

        public static string String87()
        {
            return StringTable.Cache[87] ?? StringTable.Decode(87, 2148, 32);
        }

        public static string String88()
        {
            return StringTable.Cache[88] ?? StringTable.Decode(88, 2180, 28);
        }

        public static string String89()
        {
            return StringTable.Cache[89] ?? StringTable.Decode(89, 2208, 10);
        }

        /// <summary>
        /// 64 bytes from 2218 end at 2282, where entry 91 starts with five bytes.
        /// </summary>
        public static string String90()
        {
            return StringTable.Cache[90] ?? StringTable.Decode(90, 2218, 64);
        }

        public static string String91()
        {
            return StringTable.Cache[91] ?? StringTable.Decode(91, 2282, 5);
        }

        public static string String92()
        {
            return StringTable.Cache[92] ?? StringTable.Decode(92, 2287, 14);
        }

        public static string String93()
        {
            return StringTable.Cache[93] ?? StringTable.Decode(93, 2301, 9);
        }

        public static string String94()
        {
            return StringTable.Cache[94] ?? StringTable.Decode(94, 2310, 12);
        }

        public static string String95()
        {
            return StringTable.Cache[95] ?? StringTable.Decode(95, 2322, 21);
        }

        public static string String96()
        {
            return StringTable.Cache[96] ?? StringTable.Decode(96, 2343, 22);
        }

        public static string String97()
        {
            return StringTable.Cache[97] ?? StringTable.Decode(97, 2365, 19);
        }

        /// <summary>
        /// If Data is shorter than offset plus length, here 2384 + 16 = 2400, GetString throws
        /// ArgumentOutOfRangeException before the cache is written. The slot then stays null, and
        /// the next call tries the decode again.
        /// </summary>
        public static string String98()
        {
            return StringTable.Cache[98] ?? StringTable.Decode(98, 2384, 16);
        }

        public static string String99()
        {
            return StringTable.Cache[99] ?? StringTable.Decode(99, 2400, 14);
        }

        public static string String100()
        {
            return StringTable.Cache[100] ?? StringTable.Decode(100, 2414, 13);
        }

        public static string String101()
        {
            return StringTable.Cache[101] ?? StringTable.Decode(101, 2427, 15);
        }

        public static string String102()
        {
            return StringTable.Cache[102] ?? StringTable.Decode(102, 2442, 15);
        }

        public static string String103()
        {
            return StringTable.Cache[103] ?? StringTable.Decode(103, 2457, 12);
        }

        public static string String104()
        {
            return StringTable.Cache[104] ?? StringTable.Decode(104, 2469, 9);
        }

        public static string String105()
        {
            return StringTable.Cache[105] ?? StringTable.Decode(105, 2478, 17);
        }

        public static string String106()
        {
            return StringTable.Cache[106] ?? StringTable.Decode(106, 2495, 14);
        }

        public static string String107()
        {
            return StringTable.Cache[107] ?? StringTable.Decode(107, 2509, 14);
        }

        public static string String108()
        {
            return StringTable.Cache[108] ?? StringTable.Decode(108, 2523, 17);
        }

        public static string String109()
        {
            return StringTable.Cache[109] ?? StringTable.Decode(109, 2540, 12);
        }

        public static string String110()
        {
            return StringTable.Cache[110] ?? StringTable.Decode(110, 2552, 17);
        }

        public static string String111()
        {
            return StringTable.Cache[111] ?? StringTable.Decode(111, 2569, 13);
        }

        public static string String112()
        {
            return StringTable.Cache[112] ?? StringTable.Decode(112, 2582, 13);
        }

        public static string String113()
        {
            return StringTable.Cache[113] ?? StringTable.Decode(113, 2595, 8);
        }

        public static string String114()
        {
            return StringTable.Cache[114] ?? StringTable.Decode(114, 2603, 13);
        }

        public static string String115()
        {
            return StringTable.Cache[115] ?? StringTable.Decode(115, 2616, 17);
        }

        public static string String116()
        {
            return StringTable.Cache[116] ?? StringTable.Decode(116, 2633, 19);
        }

        public static string String117()
        {
            return StringTable.Cache[117] ?? StringTable.Decode(117, 2652, 14);
        }

        public static string String118()
        {
            return StringTable.Cache[118] ?? StringTable.Decode(118, 2666, 23);
        }

        public static string String119()
        {
            return StringTable.Cache[119] ?? StringTable.Decode(119, 2689, 22);
        }

        public static string String120()
        {
            return StringTable.Cache[120] ?? StringTable.Decode(120, 2711, 30);
        }

        public static string String121()
        {
            return StringTable.Cache[121] ?? StringTable.Decode(121, 2741, 23);
        }

        public static string String122()
        {
            return StringTable.Cache[122] ?? StringTable.Decode(122, 2764, 22);
        }

        public static string String123()
        {
            return StringTable.Cache[123] ?? StringTable.Decode(123, 2786, 19);
        }

        public static string String124()
        {
            return StringTable.Cache[124] ?? StringTable.Decode(124, 2805, 11);
        }

        public static string String125()
        {
            return StringTable.Cache[125] ?? StringTable.Decode(125, 2816, 18);
        }

        public static string String126()
        {
            return StringTable.Cache[126] ?? StringTable.Decode(126, 2834, 11);
        }

        public static string String127()
        {
            return StringTable.Cache[127] ?? StringTable.Decode(127, 2845, 20);
        }

        /// <summary>
        /// Entry 128 spans 2865 to 2880. The next offset, 2881, is the first byte after it.
        /// </summary>
        public static string String128()
        {
            return StringTable.Cache[128] ?? StringTable.Decode(128, 2865, 16);
        }

        public static string String129()
        {
            return StringTable.Cache[129] ?? StringTable.Decode(129, 2881, 18);
        }

        public static string String130()
        {
            return StringTable.Cache[130] ?? StringTable.Decode(130, 2899, 5);
        }

        public static string String131()
        {
            return StringTable.Cache[131] ?? StringTable.Decode(131, 2904, 15);
        }

        public static string String132()
        {
            return StringTable.Cache[132] ?? StringTable.Decode(132, 2919, 11);
        }

        public static string String133()
        {
            return StringTable.Cache[133] ?? StringTable.Decode(133, 2930, 15);
        }

        public static string String134()
        {
            return StringTable.Cache[134] ?? StringTable.Decode(134, 2945, 10);
        }

        public static string String135()
        {
            return StringTable.Cache[135] ?? StringTable.Decode(135, 2955, 9);
        }

        public static string String136()
        {
            return StringTable.Cache[136] ?? StringTable.Decode(136, 2964, 15);
        }

        public static string String137()
        {
            return StringTable.Cache[137] ?? StringTable.Decode(137, 2979, 8);
        }

        /// <summary>
        /// Entries 137 and 138 each take eight bytes, at 2979 and 2987. Entry 139 follows at 2995,
        /// which is 2987 + 8.
        /// </summary>
        public static string String138()
        {
            return StringTable.Cache[138] ?? StringTable.Decode(138, 2987, 8);
        }

        public static string String139()
        {
            return StringTable.Cache[139] ?? StringTable.Decode(139, 2995, 20);
        }

        public static string String140()
        {
            return StringTable.Cache[140] ?? StringTable.Decode(140, 3015, 4);
        }

        public static string String141()
        {
            return StringTable.Cache[141] ?? StringTable.Decode(141, 3019, 12);
        }

        public static string String142()
        {
            return StringTable.Cache[142] ?? StringTable.Decode(142, 3031, 7);
        }

        public static string String143()
        {
            return StringTable.Cache[143] ?? StringTable.Decode(143, 3038, 4);
        }

        public static string String144()
        {
            return StringTable.Cache[144] ?? StringTable.Decode(144, 3042, 20);
        }

        public static string String145()
        {
            return StringTable.Cache[145] ?? StringTable.Decode(145, 3062, 18);
        }

        public static string String146()
        {
            return StringTable.Cache[146] ?? StringTable.Decode(146, 3080, 9);
        }

        public static string String147()
        {
            return StringTable.Cache[147] ?? StringTable.Decode(147, 3089, 12);
        }

        /// <summary>
        /// Four bytes at 3101. 3101 + 4 = 3105, the offset passed by entry 149.
        /// </summary>
        public static string String148()
        {
            return StringTable.Cache[148] ?? StringTable.Decode(148, 3101, 4);
        }

        public static string String149()
        {
            return StringTable.Cache[149] ?? StringTable.Decode(149, 3105, 11);
        }

        public static string String150()
        {
            return StringTable.Cache[150] ?? StringTable.Decode(150, 3116, 18);
        }

        public static string String151()
        {
            return StringTable.Cache[151] ?? StringTable.Decode(151, 3134, 11);
        }

        public static string String152()
        {
            return StringTable.Cache[152] ?? StringTable.Decode(152, 3145, 8);
        }

        public static string String153()
        {
            return StringTable.Cache[153] ?? StringTable.Decode(153, 3153, 25);
        }

        public static string String154()
        {
            return StringTable.Cache[154] ?? StringTable.Decode(154, 3178, 14);
        }

        public static string String155()
        {
            return StringTable.Cache[155] ?? StringTable.Decode(155, 3192, 21);
        }

        public static string String156()
        {
            return StringTable.Cache[156] ?? StringTable.Decode(156, 3213, 12);
        }

        public static string String157()
        {
            return StringTable.Cache[157] ?? StringTable.Decode(157, 3225, 10);
        }

        public static string String158()
        {
            return StringTable.Cache[158] ?? StringTable.Decode(158, 3235, 14);
        }

        public static string String159()
        {
            return StringTable.Cache[159] ?? StringTable.Decode(159, 3249, 26);
        }

        public static string String160()
        {
            return StringTable.Cache[160] ?? StringTable.Decode(160, 3275, 22);
        }

        public static string String161()
        {
            return StringTable.Cache[161] ?? StringTable.Decode(161, 3297, 28);
        }

        public static string String162()
        {
            return StringTable.Cache[162] ?? StringTable.Decode(162, 3325, 16);
        }

        public static string String163()
        {
            return StringTable.Cache[163] ?? StringTable.Decode(163, 3341, 21);
        }

        public static string String164()
        {
            return StringTable.Cache[164] ?? StringTable.Decode(164, 3362, 22);
        }

        public static string String165()
        {
            return StringTable.Cache[165] ?? StringTable.Decode(165, 3384, 21);
        }

        public static string String166()
        {
            return StringTable.Cache[166] ?? StringTable.Decode(166, 3405, 23);
        }

        public static string String167()
        {
            return StringTable.Cache[167] ?? StringTable.Decode(167, 3428, 16);
        }

        public static string String168()
        {
            return StringTable.Cache[168] ?? StringTable.Decode(168, 3444, 15);
        }

        public static string String169()
        {
            return StringTable.Cache[169] ?? StringTable.Decode(169, 3459, 26);
        }

        public static string String170()
        {
            return StringTable.Cache[170] ?? StringTable.Decode(170, 3485, 16);
        }

        public static string String171()
        {
            return StringTable.Cache[171] ?? StringTable.Decode(171, 3501, 13);
        }

        public static string String172()
        {
            return StringTable.Cache[172] ?? StringTable.Decode(172, 3514, 13);
        }

        public static string String173()
        {
            return StringTable.Cache[173] ?? StringTable.Decode(173, 3527, 13);
        }

        public static string String174()
        {
            return StringTable.Cache[174] ?? StringTable.Decode(174, 3540, 20);
        }

        public static string String175()
        {
            return StringTable.Cache[175] ?? StringTable.Decode(175, 3560, 20);
        }

        public static string String176()
        {
            return StringTable.Cache[176] ?? StringTable.Decode(176, 3580, 15);
        }

        public static string String177()
        {
            return StringTable.Cache[177] ?? StringTable.Decode(177, 3595, 14);
        }

        public static string String178()
        {
            return StringTable.Cache[178] ?? StringTable.Decode(178, 3609, 13);
        }

        public static string String179()
        {
            return StringTable.Cache[179] ?? StringTable.Decode(179, 3622, 18);
        }

        public static string String180()
        {
            return StringTable.Cache[180] ?? StringTable.Decode(180, 3640, 21);
        }

        public static string String181()
        {
            return StringTable.Cache[181] ?? StringTable.Decode(181, 3661, 12);
        }

        public static string String182()
        {
            return StringTable.Cache[182] ?? StringTable.Decode(182, 3673, 14);
        }

        public static string String183()
        {
            return StringTable.Cache[183] ?? StringTable.Decode(183, 3687, 12);
        }

        public static string String184()
        {
            return StringTable.Cache[184] ?? StringTable.Decode(184, 3699, 14);
        }

        public static string String185()
        {
            return StringTable.Cache[185] ?? StringTable.Decode(185, 3713, 16);
        }

        public static string String186()
        {
            return StringTable.Cache[186] ?? StringTable.Decode(186, 3729, 20);
        }

        public static string String187()
        {
            return StringTable.Cache[187] ?? StringTable.Decode(187, 3749, 23);
        }

        public static string String188()
        {
            return StringTable.Cache[188] ?? StringTable.Decode(188, 3772, 9);
        }

        public static string String189()
        {
            return StringTable.Cache[189] ?? StringTable.Decode(189, 3781, 14);
        }

        public static string String190()
        {
            return StringTable.Cache[190] ?? StringTable.Decode(190, 3795, 8);
        }

        /// <summary>
        /// 67 bytes at 3803. Together with entries 192 and 193, at 87 and 63 bytes, the three cover
        /// 3803 to 4019, and entry 194 starts at 4020.
        /// </summary>
        public static string String191()
        {
            return StringTable.Cache[191] ?? StringTable.Decode(191, 3803, 67);
        }

        public static string String192()
        {
            return StringTable.Cache[192] ?? StringTable.Decode(192, 3870, 87);
        }

        public static string String193()
        {
            return StringTable.Cache[193] ?? StringTable.Decode(193, 3957, 63);
        }

        public static string String194()
        {
            return StringTable.Cache[194] ?? StringTable.Decode(194, 4020, 8);
        }

        public static string String195()
        {
            return StringTable.Cache[195] ?? StringTable.Decode(195, 4028, 20);
        }

        public static string String196()
        {
            return StringTable.Cache[196] ?? StringTable.Decode(196, 4048, 18);
        }

        public static string String197()
        {
            return StringTable.Cache[197] ?? StringTable.Decode(197, 4066, 13);
        }

        /// <summary>
        /// 90 bytes from 4079 end at 4169, which is entry 199's offset.
        /// </summary>
        public static string String198()
        {
            return StringTable.Cache[198] ?? StringTable.Decode(198, 4079, 90);
        }

        public static string String199()
        {
            return StringTable.Cache[199] ?? StringTable.Decode(199, 4169, 30);
        }

        /// <summary>
        /// 50 bytes from 4199 end at 4249, where the 105-byte entry 201 starts. 4249 + 105 = 4354
        /// gives the start of entry 202.
        /// </summary>
        public static string String200()
        {
            return StringTable.Cache[200] ?? StringTable.Decode(200, 4199, 50);
        }

        public static string String201()
        {
            return StringTable.Cache[201] ?? StringTable.Decode(201, 4249, 105);
        }

        public static string String202()
        {
            return StringTable.Cache[202] ?? StringTable.Decode(202, 4354, 21);
        }

        public static string String203()
        {
            return StringTable.Cache[203] ?? StringTable.Decode(203, 4375, 8);
        }

        public static string String204()
        {
            return StringTable.Cache[204] ?? StringTable.Decode(204, 4383, 5);
        }

        public static string String205()
        {
            return StringTable.Cache[205] ?? StringTable.Decode(205, 4388, 5);
        }

        public static string String206()
        {
            return StringTable.Cache[206] ?? StringTable.Decode(206, 4393, 16);
        }

        public static string String207()
        {
            return StringTable.Cache[207] ?? StringTable.Decode(207, 4409, 18);
        }

        /// <summary>
        /// 111 bytes from 4427 end at 4538, where entry 209 begins.
        /// </summary>
        public static string String208()
        {
            return StringTable.Cache[208] ?? StringTable.Decode(208, 4427, 111);
        }

        public static string String209()
        {
            return StringTable.Cache[209] ?? StringTable.Decode(209, 4538, 13);
        }

        public static string String210()
        {
            return StringTable.Cache[210] ?? StringTable.Decode(210, 4551, 68);
        }

        public static string String211()
        {
            return StringTable.Cache[211] ?? StringTable.Decode(211, 4619, 7);
        }

        public static string String212()
        {
            return StringTable.Cache[212] ?? StringTable.Decode(212, 4626, 66);
        }

        public static string String213()
        {
            return StringTable.Cache[213] ?? StringTable.Decode(213, 4692, 17);
        }

        public static string String214()
        {
            return StringTable.Cache[214] ?? StringTable.Decode(214, 4709, 105);
        }

        public static string String215()
        {
            return StringTable.Cache[215] ?? StringTable.Decode(215, 4814, 7);
        }

        /// <summary>
        /// 117 bytes from 4821 to 4937. Entry 217 starts at 4938.
        /// </summary>
        public static string String216()
        {
            return StringTable.Cache[216] ?? StringTable.Decode(216, 4821, 117);
        }

        public static string String217()
        {
            return StringTable.Cache[217] ?? StringTable.Decode(217, 4938, 12);
        }

        public static string String218()
        {
            return StringTable.Cache[218] ?? StringTable.Decode(218, 4950, 42);
        }

        public static string String219()
        {
            return StringTable.Cache[219] ?? StringTable.Decode(219, 4992, 13);
        }

        public static string String220()
        {
            return StringTable.Cache[220] ?? StringTable.Decode(220, 5005, 99);
        }

        public static string String221()
        {
            return StringTable.Cache[221] ?? StringTable.Decode(221, 5104, 18);
        }

        public static string String222()
        {
            return StringTable.Cache[222] ?? StringTable.Decode(222, 5122, 79);
        }

        public static string String223()
        {
            return StringTable.Cache[223] ?? StringTable.Decode(223, 5201, 14);
        }

        /// <summary>
        /// 161 bytes from 5215 to 5375. Entry 225 starts at 5376.
        /// </summary>
        public static string String224()
        {
            return StringTable.Cache[224] ?? StringTable.Decode(224, 5215, 161);
        }

        public static string String225()
        {
            return StringTable.Cache[225] ?? StringTable.Decode(225, 5376, 12);
        }

        /// <summary>
        /// 136 bytes from 5388. 5388 + 136 = 5524, the offset of entry 227.
        /// </summary>
        public static string String226()
        {
            return StringTable.Cache[226] ?? StringTable.Decode(226, 5388, 136);
        }

        public static string String227()
        {
            return StringTable.Cache[227] ?? StringTable.Decode(227, 5524, 18);
        }

        public static string String228()
        {
            return StringTable.Cache[228] ?? StringTable.Decode(228, 5542, 95);
        }

        public static string String229()
        {
            return StringTable.Cache[229] ?? StringTable.Decode(229, 5637, 13);
        }

        public static string String230()
        {
            return StringTable.Cache[230] ?? StringTable.Decode(230, 5650, 103);
        }

        public static string String231()
        {
            return StringTable.Cache[231] ?? StringTable.Decode(231, 5753, 14);
        }

        public static string String232()
        {
            return StringTable.Cache[232] ?? StringTable.Decode(232, 5767, 103);
        }

        public static string String233()
        {
            return StringTable.Cache[233] ?? StringTable.Decode(233, 5870, 9);
        }

        public static string String234()
        {
            return StringTable.Cache[234] ?? StringTable.Decode(234, 5879, 69);
        }

        public static string String235()
        {
            return StringTable.Cache[235] ?? StringTable.Decode(235, 5948, 7);
        }

        public static string String236()
        {
            return StringTable.Cache[236] ?? StringTable.Decode(236, 5955, 26);
        }

        public static string String237()
        {
            return StringTable.Cache[237] ?? StringTable.Decode(237, 5981, 19);
        }

        /// <summary>
        /// 143 bytes from 6000 end just before 6143, where entry 239 starts.
        /// </summary>
        public static string String238()
        {
            return StringTable.Cache[238] ?? StringTable.Decode(238, 6000, 143);
        }

        public static string String239()
        {
            return StringTable.Cache[239] ?? StringTable.Decode(239, 6143, 19);
        }

        public static string String240()
        {
            return StringTable.Cache[240] ?? StringTable.Decode(240, 6162, 65);
        }

        public static string String241()
        {
            return StringTable.Cache[241] ?? StringTable.Decode(241, 6227, 11);
        }

        public static string String242()
        {
            return StringTable.Cache[242] ?? StringTable.Decode(242, 6238, 37);
        }

        public static string String243()
        {
            return StringTable.Cache[243] ?? StringTable.Decode(243, 6275, 8);
        }

        public static string String244()
        {
            return StringTable.Cache[244] ?? StringTable.Decode(244, 6283, 80);
        }

        public static string String245()
        {
            return StringTable.Cache[245] ?? StringTable.Decode(245, 6363, 15);
        }

        /// <summary>
        /// 162 bytes from 6378. 6378 + 162 = 6540, which is entry 247's offset.
        /// </summary>
        public static string String246()
        {
            return StringTable.Cache[246] ?? StringTable.Decode(246, 6378, 162);
        }

        public static string String247()
        {
            return StringTable.Cache[247] ?? StringTable.Decode(247, 6540, 11);
        }

        public static string String248()
        {
            return StringTable.Cache[248] ?? StringTable.Decode(248, 6551, 74);
        }

        public static string String249()
        {
            return StringTable.Cache[249] ?? StringTable.Decode(249, 6625, 16);
        }

        public static string String250()
        {
            return StringTable.Cache[250] ?? StringTable.Decode(250, 6641, 73);
        }

        public static string String251()
        {
            return StringTable.Cache[251] ?? StringTable.Decode(251, 6714, 18);
        }

        public static string String252()
        {
            return StringTable.Cache[252] ?? StringTable.Decode(252, 6732, 38);
        }

        public static string String253()
        {
            return StringTable.Cache[253] ?? StringTable.Decode(253, 6770, 17);
        }

        public static string String254()
        {
            return StringTable.Cache[254] ?? StringTable.Decode(254, 6787, 26);
        }

        public static string String255()
        {
            return StringTable.Cache[255] ?? StringTable.Decode(255, 6813, 13);
        }

        public static string String256()
        {
            return StringTable.Cache[256] ?? StringTable.Decode(256, 6826, 42);
        }

        public static string String257()
        {
            return StringTable.Cache[257] ?? StringTable.Decode(257, 6868, 12);
        }

        public static string String258()
        {
            return StringTable.Cache[258] ?? StringTable.Decode(258, 6880, 11);
        }

        public static string String259()
        {
            return StringTable.Cache[259] ?? StringTable.Decode(259, 6891, 17);
        }

        public static string String260()
        {
            return StringTable.Cache[260] ?? StringTable.Decode(260, 6908, 10);
        }

        public static string String261()
        {
            return StringTable.Cache[261] ?? StringTable.Decode(261, 6918, 16);
        }

        public static string String262()
        {
            return StringTable.Cache[262] ?? StringTable.Decode(262, 6934, 10);
        }

        public static string String263()
        {
            return StringTable.Cache[263] ?? StringTable.Decode(263, 6944, 12);
        }

        public static string String264()
        {
            return StringTable.Cache[264] ?? StringTable.Decode(264, 6956, 11);
        }

        public static string String265()
        {
            return StringTable.Cache[265] ?? StringTable.Decode(265, 6967, 13);
        }

        public static string String266()
        {
            return StringTable.Cache[266] ?? StringTable.Decode(266, 6980, 12);
        }

        public static string String267()
        {
            return StringTable.Cache[267] ?? StringTable.Decode(267, 6992, 13);
        }

        public static string String268()
        {
            return StringTable.Cache[268] ?? StringTable.Decode(268, 7005, 10);
        }

        public static string String269()
        {
            return StringTable.Cache[269] ?? StringTable.Decode(269, 7015, 12);
        }

        public static string String270()
        {
            return StringTable.Cache[270] ?? StringTable.Decode(270, 7027, 12);
        }

        public static string String271()
        {
            return StringTable.Cache[271] ?? StringTable.Decode(271, 7039, 12);
        }

        /// <summary>
        /// One byte at 7051, followed by entry 273 at 7052 for three bytes.
        /// </summary>
        public static string String272()
        {
            return StringTable.Cache[272] ?? StringTable.Decode(272, 7051, 1);
        }

        public static string String273()
        {
            return StringTable.Cache[273] ?? StringTable.Decode(273, 7052, 3);
        }

        public static string String274()
        {
            return StringTable.Cache[274] ?? StringTable.Decode(274, 7055, 39);
        }

        public static string String275()
        {
            return StringTable.Cache[275] ?? StringTable.Decode(275, 7094, 11);
        }

        public static string String276()
        {
            return StringTable.Cache[276] ?? StringTable.Decode(276, 7105, 26);
        }

        public static string String277()
        {
            return StringTable.Cache[277] ?? StringTable.Decode(277, 7131, 36);
        }

        /// <summary>
        /// 53 bytes from 7167 end at 7220, where the two-byte entry 279 sits.
        /// </summary>
        public static string String278()
        {
            return StringTable.Cache[278] ?? StringTable.Decode(278, 7167, 53);
        }

        public static string String279()
        {
            return StringTable.Cache[279] ?? StringTable.Decode(279, 7220, 2);
        }

        public static string String280()
        {
            return StringTable.Cache[280] ?? StringTable.Decode(280, 7222, 40);
        }

        public static string String281()
        {
            return StringTable.Cache[281] ?? StringTable.Decode(281, 7262, 36);
        }

        public static string String282()
        {
            return StringTable.Cache[282] ?? StringTable.Decode(282, 7298, 31);
        }

        public static string String283()
        {
            return StringTable.Cache[283] ?? StringTable.Decode(283, 7329, 26);
        }

        public static string String284()
        {
            return StringTable.Cache[284] ?? StringTable.Decode(284, 7355, 13);
        }

        public static string String285()
        {
            return StringTable.Cache[285] ?? StringTable.Decode(285, 7368, 19);
        }

        public static string String286()
        {
            return StringTable.Cache[286] ?? StringTable.Decode(286, 7387, 12);
        }

        public static string String287()
        {
            return StringTable.Cache[287] ?? StringTable.Decode(287, 7399, 2);
        }

        /// <summary>
        /// One byte at 7401, directly after entry 287's two bytes at 7399.
        /// </summary>
        public static string String288()
        {
            return StringTable.Cache[288] ?? StringTable.Decode(288, 7401, 1);
        }

        public static string String289()
        {
            return StringTable.Cache[289] ?? StringTable.Decode(289, 7402, 4);
        }

        public static string String290()
        {
            return StringTable.Cache[290] ?? StringTable.Decode(290, 7406, 4);
        }

        public static string String291()
        {
            return StringTable.Cache[291] ?? StringTable.Decode(291, 7410, 19);
        }

        public static string String292()
        {
            return StringTable.Cache[292] ?? StringTable.Decode(292, 7429, 3);
        }

        public static string String293()
        {
            return StringTable.Cache[293] ?? StringTable.Decode(293, 7432, 35);
        }

        public static string String294()
        {
            return StringTable.Cache[294] ?? StringTable.Decode(294, 7467, 23);
        }

        public static string String295()
        {
            return StringTable.Cache[295] ?? StringTable.Decode(295, 7490, 16);
        }

        public static string String296()
        {
            return StringTable.Cache[296] ?? StringTable.Decode(296, 7506, 14);
        }

        public static string String297()
        {
            return StringTable.Cache[297] ?? StringTable.Decode(297, 7520, 21);
        }

        public static string String298()
        {
            return StringTable.Cache[298] ?? StringTable.Decode(298, 7541, 17);
        }

        public static string String299()
        {
            return StringTable.Cache[299] ?? StringTable.Decode(299, 7558, 22);
        }

        public static string String300()
        {
            return StringTable.Cache[300] ?? StringTable.Decode(300, 7580, 12);
        }

        public static string String301()
        {
            return StringTable.Cache[301] ?? StringTable.Decode(301, 7592, 22);
        }

        public static string String302()
        {
            return StringTable.Cache[302] ?? StringTable.Decode(302, 7614, 18);
        }

        public static string String303()
        {
            return StringTable.Cache[303] ?? StringTable.Decode(303, 7632, 18);
        }

        public static string String304()
        {
            return StringTable.Cache[304] ?? StringTable.Decode(304, 7650, 22);
        }

        public static string String305()
        {
            return StringTable.Cache[305] ?? StringTable.Decode(305, 7672, 22);
        }

        public static string String306()
        {
            return StringTable.Cache[306] ?? StringTable.Decode(306, 7694, 10);
        }

        public static string String307()
        {
            return StringTable.Cache[307] ?? StringTable.Decode(307, 7704, 19);
        }

        public static string String308()
        {
            return StringTable.Cache[308] ?? StringTable.Decode(308, 7723, 13);
        }

        public static string String309()
        {
            return StringTable.Cache[309] ?? StringTable.Decode(309, 7736, 13);
        }

        public static string String310()
        {
            return StringTable.Cache[310] ?? StringTable.Decode(310, 7749, 13);
        }

        public static string String311()
        {
            return StringTable.Cache[311] ?? StringTable.Decode(311, 7762, 20);
        }

        public static string String312()
        {
            return StringTable.Cache[312] ?? StringTable.Decode(312, 7782, 4);
        }

        public static string String313()
        {
            return StringTable.Cache[313] ?? StringTable.Decode(313, 7786, 21);
        }

        public static string String314()
        {
            return StringTable.Cache[314] ?? StringTable.Decode(314, 7807, 20);
        }

        /// <summary>
        /// A single byte at 7827. Entry 316 begins at 7828.
        /// </summary>
        public static string String315()
        {
            return StringTable.Cache[315] ?? StringTable.Decode(315, 7827, 1);
        }

        public static string String316()
        {
            return StringTable.Cache[316] ?? StringTable.Decode(316, 7828, 36);
        }

        public static string String317()
        {
            return StringTable.Cache[317] ?? StringTable.Decode(317, 7864, 87);
        }

        public static string String318()
        {
            return StringTable.Cache[318] ?? StringTable.Decode(318, 7951, 13);
        }

        public static string String319()
        {
            return StringTable.Cache[319] ?? StringTable.Decode(319, 7964, 9);
        }

        /// <summary>
        /// 125 bytes from 7973 to 8097. Entry 321 starts at 8098 and runs 72 bytes to 8170.
        /// </summary>
        public static string String320()
        {
            return StringTable.Cache[320] ?? StringTable.Decode(320, 7973, 125);
        }

        public static string String321()
        {
            return StringTable.Cache[321] ?? StringTable.Decode(321, 8098, 72);
        }

        public static string String322()
        {
            return StringTable.Cache[322] ?? StringTable.Decode(322, 8170, 45);
        }

        public static string String323()
        {
            return StringTable.Cache[323] ?? StringTable.Decode(323, 8215, 41);
        }

        public static string String324()
        {
            return StringTable.Cache[324] ?? StringTable.Decode(324, 8256, 6);
        }

        public static string String325()
        {
            return StringTable.Cache[325] ?? StringTable.Decode(325, 8262, 14);
        }

        public static string String326()
        {
            return StringTable.Cache[326] ?? StringTable.Decode(326, 8276, 23);
        }

        public static string String327()
        {
            return StringTable.Cache[327] ?? StringTable.Decode(327, 8299, 2);
        }

        /// <summary>
        /// Entries 328 to 331, of 85, 75, 83 and 53 bytes, chain from 8301 through 8386, 8461 and
        /// 8544, ending at 8597 for entry 332.
        /// </summary>
        public static string String328()
        {
            return StringTable.Cache[328] ?? StringTable.Decode(328, 8301, 85);
        }

        public static string String329()
        {
            return StringTable.Cache[329] ?? StringTable.Decode(329, 8386, 75);
        }

        public static string String330()
        {
            return StringTable.Cache[330] ?? StringTable.Decode(330, 8461, 83);
        }

        public static string String331()
        {
            return StringTable.Cache[331] ?? StringTable.Decode(331, 8544, 53);
        }

        public static string String332()
        {
            return StringTable.Cache[332] ?? StringTable.Decode(332, 8597, 5);
        }

        public static string String333()
        {
            return StringTable.Cache[333] ?? StringTable.Decode(333, 8602, 50);
        }

        public static string String334()
        {
            return StringTable.Cache[334] ?? StringTable.Decode(334, 8652, 13);
        }

        public static string String335()
        {
            return StringTable.Cache[335] ?? StringTable.Decode(335, 8665, 19);
        }

        public static string String336()
        {
            return StringTable.Cache[336] ?? StringTable.Decode(336, 8684, 20);
        }

        public static string String337()
        {
            return StringTable.Cache[337] ?? StringTable.Decode(337, 8704, 24);
        }

        public static string String338()
        {
            return StringTable.Cache[338] ?? StringTable.Decode(338, 8728, 8);
        }

        public static string String339()
        {
            return StringTable.Cache[339] ?? StringTable.Decode(339, 8736, 16);
        }

        public static string String340()
        {
            return StringTable.Cache[340] ?? StringTable.Decode(340, 8752, 15);
        }

        public static string String341()
        {
            return StringTable.Cache[341] ?? StringTable.Decode(341, 8767, 17);
        }

        public static string String342()
        {
            return StringTable.Cache[342] ?? StringTable.Decode(342, 8784, 26);
        }

        public static string String343()
        {
            return StringTable.Cache[343] ?? StringTable.Decode(343, 8810, 12);
        }

        public static string String344()
        {
            return StringTable.Cache[344] ?? StringTable.Decode(344, 8822, 12);
        }

        public static string String345()
        {
            return StringTable.Cache[345] ?? StringTable.Decode(345, 8834, 11);
        }

        public static string String346()
        {
            return StringTable.Cache[346] ?? StringTable.Decode(346, 8845, 4);
        }

        public static string String347()
        {
            return StringTable.Cache[347] ?? StringTable.Decode(347, 8849, 16);
        }

        public static string String348()
        {
            return StringTable.Cache[348] ?? StringTable.Decode(348, 8865, 16);
        }

        public static string String349()
        {
            return StringTable.Cache[349] ?? StringTable.Decode(349, 8881, 12);
        }

        public static string String350()
        {
            return StringTable.Cache[350] ?? StringTable.Decode(350, 8893, 22);
        }

        public static string String351()
        {
            return StringTable.Cache[351] ?? StringTable.Decode(351, 8915, 22);
        }

        public static string String352()
        {
            return StringTable.Cache[352] ?? StringTable.Decode(352, 8937, 32);
        }

        public static string String353()
        {
            return StringTable.Cache[353] ?? StringTable.Decode(353, 8969, 13);
        }

        public static string String354()
        {
            return StringTable.Cache[354] ?? StringTable.Decode(354, 8982, 7);
        }

        public static string String355()
        {
            return StringTable.Cache[355] ?? StringTable.Decode(355, 8989, 10);
        }

        public static string String356()
        {
            return StringTable.Cache[356] ?? StringTable.Decode(356, 8999, 11);
        }

        public static string String357()
        {
            return StringTable.Cache[357] ?? StringTable.Decode(357, 9010, 9);
        }

        public static string String358()
        {
            return StringTable.Cache[358] ?? StringTable.Decode(358, 9019, 27);
        }

        public static string String359()
        {
            return StringTable.Cache[359] ?? StringTable.Decode(359, 9046, 20);
        }

        public static string String360()
        {
            return StringTable.Cache[360] ?? StringTable.Decode(360, 9066, 12);
        }

        public static string String361()
        {
            return StringTable.Cache[361] ?? StringTable.Decode(361, 9078, 2);
        }

        /// <summary>
        /// A single byte at 9080, between entry 361's two bytes at 9078 and entry 363's four bytes
        /// at 9081.
        /// </summary>
        public static string String362()
        {
            return StringTable.Cache[362] ?? StringTable.Decode(362, 9080, 1);
        }

        public static string String363()
        {
            return StringTable.Cache[363] ?? StringTable.Decode(363, 9081, 4);
        }

        public static string String364()
        {
            return StringTable.Cache[364] ?? StringTable.Decode(364, 9085, 5);
        }

        public static string String365()
        {
            return StringTable.Cache[365] ?? StringTable.Decode(365, 9090, 3);
        }

        public static string String366()
        {
            return StringTable.Cache[366] ?? StringTable.Decode(366, 9093, 6);
        }

        public static string String367()
        {
            return StringTable.Cache[367] ?? StringTable.Decode(367, 9099, 5);
        }

        public static string String368()
        {
            return StringTable.Cache[368] ?? StringTable.Decode(368, 9104, 3);
        }

        /// <summary>
        /// One byte at 9107. Entry 370 follows at 9108.
        /// </summary>
        public static string String369()
        {
            return StringTable.Cache[369] ?? StringTable.Decode(369, 9107, 1);
        }

        public static string String370()
        {
            return StringTable.Cache[370] ?? StringTable.Decode(370, 9108, 16);
        }

        public static string String371()
        {
            return StringTable.Cache[371] ?? StringTable.Decode(371, 9124, 15);
        }

        /// <summary>
        /// 65 bytes from 9139 end at 9204, the offset of entry 373.
        /// </summary>
        public static string String372()
        {
            return StringTable.Cache[372] ?? StringTable.Decode(372, 9139, 65);
        }

        public static string String373()
        {
            return StringTable.Cache[373] ?? StringTable.Decode(373, 9204, 21);
        }

        /// <summary>
        /// The last accessor: 27 bytes from 9225 end at 9252. Data therefore needs at least 9252
        /// bytes for each entry here to decode, and index 374 means Cache needs at least 375 slots.
        /// </summary>
        public static string String374()
        {
            return StringTable.Cache[374] ?? StringTable.Decode(374, 9225, 27);
        }

        /// <summary>
        /// Turns one byte range of Data into a string and remembers it under id. Nothing checks
        /// that id, offset or length are in range. An id outside Cache makes the store throw
        /// IndexOutOfRangeException after the string is built. A range that runs past the end of
        /// Data makes GetString throw before anything is stored. Being private, it can be called
        /// only from code inside StringTable.
        /// </summary>
        private static string Decode(int id, int offset, int length)
        {
            // Encoding.UTF8 decodes with a replacement fallback. Bytes that do not form valid
            // UTF-8, such as a range that cuts a multi-byte sequence in half, yield U+FFFD
            // characters instead of an exception. The length is a byte count, so three bytes
            // encoding one character produce a one-character string.
            string value = Encoding.UTF8.GetString(StringTable.Data, offset, length);
            // Storing the value before returning is what lets later calls hit the cache. There is
            // no locking, so two threads that miss at the same time each run GetString and each
            // write. If Data has not changed, both strings hold the same characters, and the slot
            // keeps whichever write lands last.
            StringTable.Cache[id] = value;
            // Returns the reference just stored, so the first caller and later cache hits get the
            // same instance, unless a racing thread overwrote the slot in between.
            return value;
        }

        /// <summary>
        /// Holds the UTF-8 bytes of all entries, addressed by the absolute offsets written into the
        /// accessors. It has no initializer here, so it must be assigned before the first accessor
        /// that misses the cache. A null Data makes GetString throw ArgumentNullException. Changing
        /// its contents after an entry is cached does not change that entry, because later calls
        /// read it from Cache.
        /// </summary>
        internal static byte[] Data;

        /// <summary>
        /// One slot per entry index, null until that entry is first decoded. Accessors index it
        /// directly, so it must be non-null and hold at least 375 slots for the accessors here.
        /// Otherwise the read throws before Decode is reached. Setting a slot back to null makes
        /// the next call for that index decode from Data again.
        /// </summary>
        internal static string[] Cache;
    }
}

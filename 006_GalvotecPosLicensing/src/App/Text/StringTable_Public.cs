/*
 * Exposes text entries 375 through 748, one static accessor each. Every accessor reads its own
 * slot of the shared Entries collection and returns that value when it is non-null. Only when the
 * slot is null does it call ReadEntry, passing the same index, a start offset and a length. The
 * offsets form a chain: each one equals the previous offset plus the previous length. As a result,
 * the 374 entries here cover one unbroken span, from offset 9252 up to 16790.
 */
namespace App.Text
{
	internal partial class StringTable
	{
		/// <summary>
		/// Entry 375 spans offsets 9252 to 9255, since 9252 + 3 = 9255, which is exactly where
		/// TextAt376 begins. Changing this length without shifting every later offset by the same
		/// amount would make neighbouring spans overlap or leave a gap.
		/// </summary>
		public static string TextAt375()
		{
			// The left side of ?? is evaluated first and only once. A non-null slot, even an empty
			// string, is returned without ReadEntry ever being called. No lock is taken, so two
			// threads that both find the slot null each make their own ReadEntry call.
			return StringTable.Entries[375] ?? StringTable.ReadEntry(375, 9252, 3);
		}

		/// <summary>
		/// Starts at 9255, the end of entry 375. With length 11 it ends at 9266, which is the next
		/// accessor's start.
		/// </summary>
		public static string TextAt376()
		{
			// The first ReadEntry argument repeats the slot index, 376. When this line is copied
			// to make a new accessor, both the Entries index and this argument must be changed
			// together, or the accessor reads one slot and passes another index.
			return StringTable.Entries[376] ?? StringTable.ReadEntry(376, 9255, 11);
		}

		public static string TextAt377()
		{
			return StringTable.Entries[377] ?? StringTable.ReadEntry(377, 9266, 19);
		}

		public static string TextAt378()
		{
			// 9266 + 19 from entry 377 gives 9285. Adding this entry's 24 gives 9309, where entry
			// 379 starts.
			return StringTable.Entries[378] ?? StringTable.ReadEntry(378, 9285, 24);
		}

		public static string TextAt379()
		{
			// Length 8 moves the chain from 9309 to 9317, the start of entry 380.
			return StringTable.Entries[379] ?? StringTable.ReadEntry(379, 9309, 8);
		}

		public static string TextAt380()
		{
			return StringTable.Entries[380] ?? StringTable.ReadEntry(380, 9317, 16);
		}

		public static string TextAt381()
		{
			return StringTable.Entries[381] ?? StringTable.ReadEntry(381, 9333, 15);
		}

		public static string TextAt382()
		{
			// At 9348 with length 25, the span ends at 9373. Entry 383 starts there.
			return StringTable.Entries[382] ?? StringTable.ReadEntry(382, 9348, 25);
		}

		public static string TextAt383()
		{
			return StringTable.Entries[383] ?? StringTable.ReadEntry(383, 9373, 10);
		}

		public static string TextAt384()
		{
			return StringTable.Entries[384] ?? StringTable.ReadEntry(384, 9383, 21);
		}

		public static string TextAt385()
		{
			return StringTable.Entries[385] ?? StringTable.ReadEntry(385, 9404, 23);
		}

		public static string TextAt386()
		{
			// Another length-25 span, from 9427 to 9452, where entry 387 picks up.
			return StringTable.Entries[386] ?? StringTable.ReadEntry(386, 9427, 25);
		}

		public static string TextAt387()
		{
			return StringTable.Entries[387] ?? StringTable.ReadEntry(387, 9452, 9);
		}

		public static string TextAt388()
		{
			return StringTable.Entries[388] ?? StringTable.ReadEntry(388, 9461, 15);
		}

		public static string TextAt389()
		{
			return StringTable.Entries[389] ?? StringTable.ReadEntry(389, 9476, 17);
		}

		public static string TextAt390()
		{
			return StringTable.Entries[390] ?? StringTable.ReadEntry(390, 9493, 13);
		}

		public static string TextAt391()
		{
			return StringTable.Entries[391] ?? StringTable.ReadEntry(391, 9506, 16);
		}

		public static string TextAt392()
		{
			return StringTable.Entries[392] ?? StringTable.ReadEntry(392, 9522, 20);
		}

		public static string TextAt393()
		{
			// 9542 + 24 = 9566, which is entry 394's offset.
			return StringTable.Entries[393] ?? StringTable.ReadEntry(393, 9542, 24);
		}

		public static string TextAt394()
		{
			return StringTable.Entries[394] ?? StringTable.ReadEntry(394, 9566, 14);
		}

		public static string TextAt395()
		{
			return StringTable.Entries[395] ?? StringTable.ReadEntry(395, 9580, 15);
		}

		public static string TextAt396()
		{
			return StringTable.Entries[396] ?? StringTable.ReadEntry(396, 9595, 9);
		}

		public static string TextAt397()
		{
			return StringTable.Entries[397] ?? StringTable.ReadEntry(397, 9604, 21);
		}

		public static string TextAt398()
		{
			return StringTable.Entries[398] ?? StringTable.ReadEntry(398, 9625, 11);
		}

		public static string TextAt399()
		{
			return StringTable.Entries[399] ?? StringTable.ReadEntry(399, 9636, 8);
		}

		public static string TextAt400()
		{
			// Entry 400 covers 9644 up to 9659. That is also where 401 begins, so the chain holds
			// across the round index.
			return StringTable.Entries[400] ?? StringTable.ReadEntry(400, 9644, 15);
		}

		public static string TextAt401()
		{
			return StringTable.Entries[401] ?? StringTable.ReadEntry(401, 9659, 10);
		}

		public static string TextAt402()
		{
			return StringTable.Entries[402] ?? StringTable.ReadEntry(402, 9669, 15);
		}

		public static string TextAt403()
		{
			return StringTable.Entries[403] ?? StringTable.ReadEntry(403, 9684, 11);
		}

		public static string TextAt404()
		{
			return StringTable.Entries[404] ?? StringTable.ReadEntry(404, 9695, 18);
		}

		public static string TextAt405()
		{
			return StringTable.Entries[405] ?? StringTable.ReadEntry(405, 9713, 13);
		}

		public static string TextAt406()
		{
			return StringTable.Entries[406] ?? StringTable.ReadEntry(406, 9726, 12);
		}

		public static string TextAt407()
		{
			return StringTable.Entries[407] ?? StringTable.ReadEntry(407, 9738, 14);
		}

		public static string TextAt408()
		{
			// Entries 408 and 409 have the same length, 10. Only their offsets, 9752 and 9762,
			// keep them apart. Together they end at 9772.
			return StringTable.Entries[408] ?? StringTable.ReadEntry(408, 9752, 10);
		}

		public static string TextAt409()
		{
			// Starts where 408 stops: 9752 + 10 = 9762.
			return StringTable.Entries[409] ?? StringTable.ReadEntry(409, 9762, 10);
		}

		public static string TextAt410()
		{
			// Entries 410 and 411 are both length 14, at 9772 and 9786. Their run ends at 9800,
			// where entry 412 begins.
			return StringTable.Entries[410] ?? StringTable.ReadEntry(410, 9772, 14);
		}

		public static string TextAt411()
		{
			return StringTable.Entries[411] ?? StringTable.ReadEntry(411, 9786, 14);
		}

		public static string TextAt412()
		{
			return StringTable.Entries[412] ?? StringTable.ReadEntry(412, 9800, 11);
		}

		public static string TextAt413()
		{
			return StringTable.Entries[413] ?? StringTable.ReadEntry(413, 9811, 17);
		}

		public static string TextAt414()
		{
			return StringTable.Entries[414] ?? StringTable.ReadEntry(414, 9828, 18);
		}

		public static string TextAt415()
		{
			// Entries 415, 416 and 417 all have length 17. Their offsets step by 17: 9846, 9863,
			// 9880. The run ends at 9897 for entry 418.
			return StringTable.Entries[415] ?? StringTable.ReadEntry(415, 9846, 17);
		}

		public static string TextAt416()
		{
			// 9846 + 17 = 9863.
			return StringTable.Entries[416] ?? StringTable.ReadEntry(416, 9863, 17);
		}

		public static string TextAt417()
		{
			// 9863 + 17 = 9880. Adding this entry's 17 gives 9897.
			return StringTable.Entries[417] ?? StringTable.ReadEntry(417, 9880, 17);
		}

		public static string TextAt418()
		{
			return StringTable.Entries[418] ?? StringTable.ReadEntry(418, 9897, 11);
		}

		public static string TextAt419()
		{
			return StringTable.Entries[419] ?? StringTable.ReadEntry(419, 9908, 15);
		}

		public static string TextAt420()
		{
			return StringTable.Entries[420] ?? StringTable.ReadEntry(420, 9923, 15);
		}

		public static string TextAt421()
		{
			return StringTable.Entries[421] ?? StringTable.ReadEntry(421, 9938, 16);
		}

		public static string TextAt422()
		{
			// Entries 422 and 423 are both length 10, at 9954 and 9964. They hand off to entry 424
			// at 9974.
			return StringTable.Entries[422] ?? StringTable.ReadEntry(422, 9954, 10);
		}

		public static string TextAt423()
		{
			return StringTable.Entries[423] ?? StringTable.ReadEntry(423, 9964, 10);
		}

		public static string TextAt424()
		{
			return StringTable.Entries[424] ?? StringTable.ReadEntry(424, 9974, 13);
		}

		public static string TextAt425()
		{
			return StringTable.Entries[425] ?? StringTable.ReadEntry(425, 9987, 12);
		}

		public static string TextAt426()
		{
			// A length-1 span at 9999. It ends at exactly 10000, where entry 427 starts. Moving to
			// five-digit offsets does not break the chain.
			return StringTable.Entries[426] ?? StringTable.ReadEntry(426, 9999, 1);
		}

		public static string TextAt427()
		{
			// 10000 + 4 = 10004, the offset of the next single-length entry.
			return StringTable.Entries[427] ?? StringTable.ReadEntry(427, 10000, 4);
		}

		public static string TextAt428()
		{
			// A second length-1 span, from 10004 to 10005. Entry 429 takes over there.
			return StringTable.Entries[428] ?? StringTable.ReadEntry(428, 10004, 1);
		}

		public static string TextAt429()
		{
			return StringTable.Entries[429] ?? StringTable.ReadEntry(429, 10005, 3);
		}

		public static string TextAt430()
		{
			return StringTable.Entries[430] ?? StringTable.ReadEntry(430, 10008, 11);
		}

		public static string TextAt431()
		{
			return StringTable.Entries[431] ?? StringTable.ReadEntry(431, 10019, 5);
		}

		public static string TextAt432()
		{
			return StringTable.Entries[432] ?? StringTable.ReadEntry(432, 10024, 4);
		}

		public static string TextAt433()
		{
			// 10028 + 17 ends at 10045, the start of entry 434.
			return StringTable.Entries[433] ?? StringTable.ReadEntry(433, 10028, 17);
		}

		public static string TextAt434()
		{
			return StringTable.Entries[434] ?? StringTable.ReadEntry(434, 10045, 23);
		}

		public static string TextAt435()
		{
			return StringTable.Entries[435] ?? StringTable.ReadEntry(435, 10068, 14);
		}

		public static string TextAt436()
		{
			return StringTable.Entries[436] ?? StringTable.ReadEntry(436, 10082, 24);
		}

		public static string TextAt437()
		{
			return StringTable.Entries[437] ?? StringTable.ReadEntry(437, 10106, 12);
		}

		public static string TextAt438()
		{
			return StringTable.Entries[438] ?? StringTable.ReadEntry(438, 10118, 14);
		}

		public static string TextAt439()
		{
			return StringTable.Entries[439] ?? StringTable.ReadEntry(439, 10132, 14);
		}

		public static string TextAt440()
		{
			return StringTable.Entries[440] ?? StringTable.ReadEntry(440, 10146, 13);
		}

		public static string TextAt441()
		{
			return StringTable.Entries[441] ?? StringTable.ReadEntry(441, 10159, 15);
		}

		public static string TextAt442()
		{
			return StringTable.Entries[442] ?? StringTable.ReadEntry(442, 10174, 16);
		}

		public static string TextAt443()
		{
			return StringTable.Entries[443] ?? StringTable.ReadEntry(443, 10190, 17);
		}

		public static string TextAt444()
		{
			// Entries 444, 445 and 446 each have length 24. They start at 10207, 10231 and 10255
			// and end at 10279, entry 447's offset.
			return StringTable.Entries[444] ?? StringTable.ReadEntry(444, 10207, 24);
		}

		public static string TextAt445()
		{
			// 10207 + 24 = 10231.
			return StringTable.Entries[445] ?? StringTable.ReadEntry(445, 10231, 24);
		}

		public static string TextAt446()
		{
			// 10231 + 24 = 10255. This entry's own 24 brings the chain to 10279.
			return StringTable.Entries[446] ?? StringTable.ReadEntry(446, 10255, 24);
		}

		public static string TextAt447()
		{
			return StringTable.Entries[447] ?? StringTable.ReadEntry(447, 10279, 10);
		}

		public static string TextAt448()
		{
			return StringTable.Entries[448] ?? StringTable.ReadEntry(448, 10289, 22);
		}

		public static string TextAt449()
		{
			return StringTable.Entries[449] ?? StringTable.ReadEntry(449, 10311, 7);
		}

		public static string TextAt450()
		{
			return StringTable.Entries[450] ?? StringTable.ReadEntry(450, 10318, 23);
		}

		public static string TextAt451()
		{
			return StringTable.Entries[451] ?? StringTable.ReadEntry(451, 10341, 14);
		}

		public static string TextAt452()
		{
			return StringTable.Entries[452] ?? StringTable.ReadEntry(452, 10355, 16);
		}

		public static string TextAt453()
		{
			return StringTable.Entries[453] ?? StringTable.ReadEntry(453, 10371, 11);
		}

		public static string TextAt454()
		{
			return StringTable.Entries[454] ?? StringTable.ReadEntry(454, 10382, 15);
		}

		public static string TextAt455()
		{
			return StringTable.Entries[455] ?? StringTable.ReadEntry(455, 10397, 12);
		}

		public static string TextAt456()
		{
			return StringTable.Entries[456] ?? StringTable.ReadEntry(456, 10409, 17);
		}

		public static string TextAt457()
		{
			// Length 31 is the longest span up to this point. It runs from 10426 to 10457, where
			// entry 458 starts.
			return StringTable.Entries[457] ?? StringTable.ReadEntry(457, 10426, 31);
		}

		public static string TextAt458()
		{
			// 10457 + 27 = 10484 for entry 459. Entry 459 adds 28 more, ending at 10512.
			return StringTable.Entries[458] ?? StringTable.ReadEntry(458, 10457, 27);
		}

		public static string TextAt459()
		{
			return StringTable.Entries[459] ?? StringTable.ReadEntry(459, 10484, 28);
		}

		public static string TextAt460()
		{
			// A short span of 4, from 10512 to 10516. Entry 461 resumes there.
			return StringTable.Entries[460] ?? StringTable.ReadEntry(460, 10512, 4);
		}

		public static string TextAt461()
		{
			return StringTable.Entries[461] ?? StringTable.ReadEntry(461, 10516, 7);
		}

		public static string TextAt462()
		{
			return StringTable.Entries[462] ?? StringTable.ReadEntry(462, 10523, 25);
		}

		public static string TextAt463()
		{
			return StringTable.Entries[463] ?? StringTable.ReadEntry(463, 10548, 21);
		}

		public static string TextAt464()
		{
			return StringTable.Entries[464] ?? StringTable.ReadEntry(464, 10569, 25);
		}

		public static string TextAt465()
		{
			return StringTable.Entries[465] ?? StringTable.ReadEntry(465, 10594, 8);
		}

		public static string TextAt466()
		{
			return StringTable.Entries[466] ?? StringTable.ReadEntry(466, 10602, 26);
		}

		public static string TextAt467()
		{
			return StringTable.Entries[467] ?? StringTable.ReadEntry(467, 10628, 14);
		}

		public static string TextAt468()
		{
			return StringTable.Entries[468] ?? StringTable.ReadEntry(468, 10642, 26);
		}

		public static string TextAt469()
		{
			return StringTable.Entries[469] ?? StringTable.ReadEntry(469, 10668, 10);
		}

		public static string TextAt470()
		{
			return StringTable.Entries[470] ?? StringTable.ReadEntry(470, 10678, 27);
		}

		public static string TextAt471()
		{
			return StringTable.Entries[471] ?? StringTable.ReadEntry(471, 10705, 8);
		}

		public static string TextAt472()
		{
			return StringTable.Entries[472] ?? StringTable.ReadEntry(472, 10713, 15);
		}

		public static string TextAt473()
		{
			return StringTable.Entries[473] ?? StringTable.ReadEntry(473, 10728, 22);
		}

		public static string TextAt474()
		{
			return StringTable.Entries[474] ?? StringTable.ReadEntry(474, 10750, 10);
		}

		public static string TextAt475()
		{
			return StringTable.Entries[475] ?? StringTable.ReadEntry(475, 10760, 17);
		}

		public static string TextAt476()
		{
			return StringTable.Entries[476] ?? StringTable.ReadEntry(476, 10777, 15);
		}

		public static string TextAt477()
		{
			return StringTable.Entries[477] ?? StringTable.ReadEntry(477, 10792, 22);
		}

		public static string TextAt478()
		{
			return StringTable.Entries[478] ?? StringTable.ReadEntry(478, 10814, 23);
		}

		public static string TextAt479()
		{
			return StringTable.Entries[479] ?? StringTable.ReadEntry(479, 10837, 7);
		}

		public static string TextAt480()
		{
			return StringTable.Entries[480] ?? StringTable.ReadEntry(480, 10844, 16);
		}

		public static string TextAt481()
		{
			return StringTable.Entries[481] ?? StringTable.ReadEntry(481, 10860, 11);
		}

		public static string TextAt482()
		{
			return StringTable.Entries[482] ?? StringTable.ReadEntry(482, 10871, 19);
		}

		public static string TextAt483()
		{
			return StringTable.Entries[483] ?? StringTable.ReadEntry(483, 10890, 19);
		}

		public static string TextAt484()
		{
			return StringTable.Entries[484] ?? StringTable.ReadEntry(484, 10909, 11);
		}

		public static string TextAt485()
		{
			// Length 1 at 10920. The next entry starts at 10921.
			return StringTable.Entries[485] ?? StringTable.ReadEntry(485, 10920, 1);
		}

		public static string TextAt486()
		{
			return StringTable.Entries[486] ?? StringTable.ReadEntry(486, 10921, 20);
		}

		public static string TextAt487()
		{
			return StringTable.Entries[487] ?? StringTable.ReadEntry(487, 10941, 16);
		}

		public static string TextAt488()
		{
			return StringTable.Entries[488] ?? StringTable.ReadEntry(488, 10957, 14);
		}

		public static string TextAt489()
		{
			// 10971 + 38 reaches 11009, the start of entry 490.
			return StringTable.Entries[489] ?? StringTable.ReadEntry(489, 10971, 38);
		}

		public static string TextAt490()
		{
			return StringTable.Entries[490] ?? StringTable.ReadEntry(490, 11009, 7);
		}

		public static string TextAt491()
		{
			return StringTable.Entries[491] ?? StringTable.ReadEntry(491, 11016, 10);
		}

		public static string TextAt492()
		{
			// This is the first span longer than 100. 11026 + 106 = 11132, where entry 493 starts.
			return StringTable.Entries[492] ?? StringTable.ReadEntry(492, 11026, 106);
		}

		public static string TextAt493()
		{
			// 11132 + 82 = 11214, the offset passed by TextAt494.
			return StringTable.Entries[493] ?? StringTable.ReadEntry(493, 11132, 82);
		}

		public static string TextAt494()
		{
			// Length 119 from 11214 ends at 11333, which is entry 495's offset.
			return StringTable.Entries[494] ?? StringTable.ReadEntry(494, 11214, 119);
		}

		public static string TextAt495()
		{
			return StringTable.Entries[495] ?? StringTable.ReadEntry(495, 11333, 34);
		}

		public static string TextAt496()
		{
			// A length-2 span from 11367 to 11369. The next entry takes 80 from there.
			return StringTable.Entries[496] ?? StringTable.ReadEntry(496, 11367, 2);
		}

		public static string TextAt497()
		{
			return StringTable.Entries[497] ?? StringTable.ReadEntry(497, 11369, 80);
		}

		public static string TextAt498()
		{
			return StringTable.Entries[498] ?? StringTable.ReadEntry(498, 11449, 43);
		}

		public static string TextAt499()
		{
			// 11492 + 3 = 11495. Entry 500 then adds 4, reaching 11499.
			return StringTable.Entries[499] ?? StringTable.ReadEntry(499, 11492, 3);
		}

		public static string TextAt500()
		{
			return StringTable.Entries[500] ?? StringTable.ReadEntry(500, 11495, 4);
		}

		public static string TextAt501()
		{
			return StringTable.Entries[501] ?? StringTable.ReadEntry(501, 11499, 53);
		}

		public static string TextAt502()
		{
			// Entries 502, 503 and 504 are three long spans in a row: 135, 142 and 168. Starting
			// at 11552, they reach 11687, 11829 and then 11997.
			return StringTable.Entries[502] ?? StringTable.ReadEntry(502, 11552, 135);
		}

		public static string TextAt503()
		{
			// 11552 + 135 = 11687.
			return StringTable.Entries[503] ?? StringTable.ReadEntry(503, 11687, 142);
		}

		public static string TextAt504()
		{
			// 11687 + 142 = 11829. Length 168 carries the chain to 11997.
			return StringTable.Entries[504] ?? StringTable.ReadEntry(504, 11829, 168);
		}

		public static string TextAt505()
		{
			return StringTable.Entries[505] ?? StringTable.ReadEntry(505, 11997, 69);
		}

		public static string TextAt506()
		{
			// 12066 + 136 = 12202, where the single-length entry 507 sits.
			return StringTable.Entries[506] ?? StringTable.ReadEntry(506, 12066, 136);
		}

		public static string TextAt507()
		{
			// Length 1 at 12202. Entry 508 starts at 12203.
			return StringTable.Entries[507] ?? StringTable.ReadEntry(507, 12202, 1);
		}

		public static string TextAt508()
		{
			return StringTable.Entries[508] ?? StringTable.ReadEntry(508, 12203, 33);
		}

		public static string TextAt509()
		{
			return StringTable.Entries[509] ?? StringTable.ReadEntry(509, 12236, 23);
		}

		public static string TextAt510()
		{
			return StringTable.Entries[510] ?? StringTable.ReadEntry(510, 12259, 9);
		}

		public static string TextAt511()
		{
			return StringTable.Entries[511] ?? StringTable.ReadEntry(511, 12268, 3);
		}

		public static string TextAt512()
		{
			// The largest length in this set, 214. It runs from 12271 to 12485, and entry 513
			// starts at that point.
			return StringTable.Entries[512] ?? StringTable.ReadEntry(512, 12271, 214);
		}

		public static string TextAt513()
		{
			// 12485 + 3 = 12488. Entry 514 then adds 4, reaching 12492.
			return StringTable.Entries[513] ?? StringTable.ReadEntry(513, 12485, 3);
		}

		public static string TextAt514()
		{
			return StringTable.Entries[514] ?? StringTable.ReadEntry(514, 12488, 4);
		}

		public static string TextAt515()
		{
			return StringTable.Entries[515] ?? StringTable.ReadEntry(515, 12492, 12);
		}

		public static string TextAt516()
		{
			// Length 1 at 12504. Entries 517 and 518 follow with length 5 each, at 12505 and
			// 12510.
			return StringTable.Entries[516] ?? StringTable.ReadEntry(516, 12504, 1);
		}

		public static string TextAt517()
		{
			return StringTable.Entries[517] ?? StringTable.ReadEntry(517, 12505, 5);
		}

		public static string TextAt518()
		{
			// 12510 + 5 = 12515, the start of entry 519.
			return StringTable.Entries[518] ?? StringTable.ReadEntry(518, 12510, 5);
		}

		public static string TextAt519()
		{
			return StringTable.Entries[519] ?? StringTable.ReadEntry(519, 12515, 3);
		}

		public static string TextAt520()
		{
			// Length 44 from 12518 ends at 12562, which is entry 521's offset.
			return StringTable.Entries[520] ?? StringTable.ReadEntry(520, 12518, 44);
		}

		public static string TextAt521()
		{
			// 12562 + 51 = 12613.
			return StringTable.Entries[521] ?? StringTable.ReadEntry(521, 12562, 51);
		}

		public static string TextAt522()
		{
			return StringTable.Entries[522] ?? StringTable.ReadEntry(522, 12613, 7);
		}

		public static string TextAt523()
		{
			return StringTable.Entries[523] ?? StringTable.ReadEntry(523, 12620, 11);
		}

		public static string TextAt524()
		{
			return StringTable.Entries[524] ?? StringTable.ReadEntry(524, 12631, 11);
		}

		public static string TextAt525()
		{
			return StringTable.Entries[525] ?? StringTable.ReadEntry(525, 12642, 10);
		}

		public static string TextAt526()
		{
			return StringTable.Entries[526] ?? StringTable.ReadEntry(526, 12652, 19);
		}

		public static string TextAt527()
		{
			return StringTable.Entries[527] ?? StringTable.ReadEntry(527, 12671, 7);
		}

		public static string TextAt528()
		{
			return StringTable.Entries[528] ?? StringTable.ReadEntry(528, 12678, 8);
		}

		public static string TextAt529()
		{
			return StringTable.Entries[529] ?? StringTable.ReadEntry(529, 12686, 7);
		}

		public static string TextAt530()
		{
			return StringTable.Entries[530] ?? StringTable.ReadEntry(530, 12693, 21);
		}

		public static string TextAt531()
		{
			return StringTable.Entries[531] ?? StringTable.ReadEntry(531, 12714, 3);
		}

		public static string TextAt532()
		{
			return StringTable.Entries[532] ?? StringTable.ReadEntry(532, 12717, 10);
		}

		public static string TextAt533()
		{
			return StringTable.Entries[533] ?? StringTable.ReadEntry(533, 12727, 17);
		}

		public static string TextAt534()
		{
			return StringTable.Entries[534] ?? StringTable.ReadEntry(534, 12744, 26);
		}

		public static string TextAt535()
		{
			return StringTable.Entries[535] ?? StringTable.ReadEntry(535, 12770, 7);
		}

		public static string TextAt536()
		{
			// 12777 + 40 = 12817, where TextAt537 begins.
			return StringTable.Entries[536] ?? StringTable.ReadEntry(536, 12777, 40);
		}

		public static string TextAt537()
		{
			return StringTable.Entries[537] ?? StringTable.ReadEntry(537, 12817, 15);
		}

		public static string TextAt538()
		{
			// 12832 + 28 = 12860.
			return StringTable.Entries[538] ?? StringTable.ReadEntry(538, 12832, 28);
		}

		public static string TextAt539()
		{
			return StringTable.Entries[539] ?? StringTable.ReadEntry(539, 12860, 16);
		}

		public static string TextAt540()
		{
			return StringTable.Entries[540] ?? StringTable.ReadEntry(540, 12876, 17);
		}

		public static string TextAt541()
		{
			return StringTable.Entries[541] ?? StringTable.ReadEntry(541, 12893, 13);
		}

		public static string TextAt542()
		{
			return StringTable.Entries[542] ?? StringTable.ReadEntry(542, 12906, 10);
		}

		public static string TextAt543()
		{
			return StringTable.Entries[543] ?? StringTable.ReadEntry(543, 12916, 9);
		}

		public static string TextAt544()
		{
			return StringTable.Entries[544] ?? StringTable.ReadEntry(544, 12925, 13);
		}

		public static string TextAt545()
		{
			return StringTable.Entries[545] ?? StringTable.ReadEntry(545, 12938, 17);
		}

		public static string TextAt546()
		{
			// Entries 545 and 546 each have length 17. From 12938 they reach 12955 and then 12972.
			return StringTable.Entries[546] ?? StringTable.ReadEntry(546, 12955, 17);
		}

		public static string TextAt547()
		{
			return StringTable.Entries[547] ?? StringTable.ReadEntry(547, 12972, 22);
		}

		public static string TextAt548()
		{
			// Entries 547 and 548 are both length 22, at 12972 and 12994. Their run ends at 13016.
			return StringTable.Entries[548] ?? StringTable.ReadEntry(548, 12994, 22);
		}

		public static string TextAt549()
		{
			return StringTable.Entries[549] ?? StringTable.ReadEntry(549, 13016, 21);
		}

		public static string TextAt550()
		{
			return StringTable.Entries[550] ?? StringTable.ReadEntry(550, 13037, 20);
		}

		public static string TextAt551()
		{
			return StringTable.Entries[551] ?? StringTable.ReadEntry(551, 13057, 15);
		}

		public static string TextAt552()
		{
			return StringTable.Entries[552] ?? StringTable.ReadEntry(552, 13072, 14);
		}

		public static string TextAt553()
		{
			return StringTable.Entries[553] ?? StringTable.ReadEntry(553, 13086, 16);
		}

		public static string TextAt554()
		{
			return StringTable.Entries[554] ?? StringTable.ReadEntry(554, 13102, 15);
		}

		public static string TextAt555()
		{
			return StringTable.Entries[555] ?? StringTable.ReadEntry(555, 13117, 19);
		}

		public static string TextAt556()
		{
			return StringTable.Entries[556] ?? StringTable.ReadEntry(556, 13136, 20);
		}

		public static string TextAt557()
		{
			return StringTable.Entries[557] ?? StringTable.ReadEntry(557, 13156, 21);
		}

		public static string TextAt558()
		{
			return StringTable.Entries[558] ?? StringTable.ReadEntry(558, 13177, 18);
		}

		public static string TextAt559()
		{
			return StringTable.Entries[559] ?? StringTable.ReadEntry(559, 13195, 10);
		}

		public static string TextAt560()
		{
			return StringTable.Entries[560] ?? StringTable.ReadEntry(560, 13205, 15);
		}

		public static string TextAt561()
		{
			return StringTable.Entries[561] ?? StringTable.ReadEntry(561, 13220, 9);
		}

		public static string TextAt562()
		{
			return StringTable.Entries[562] ?? StringTable.ReadEntry(562, 13229, 16);
		}

		public static string TextAt563()
		{
			return StringTable.Entries[563] ?? StringTable.ReadEntry(563, 13245, 12);
		}

		public static string TextAt564()
		{
			return StringTable.Entries[564] ?? StringTable.ReadEntry(564, 13257, 14);
		}

		public static string TextAt565()
		{
			return StringTable.Entries[565] ?? StringTable.ReadEntry(565, 13271, 15);
		}

		public static string TextAt566()
		{
			return StringTable.Entries[566] ?? StringTable.ReadEntry(566, 13286, 10);
		}

		public static string TextAt567()
		{
			return StringTable.Entries[567] ?? StringTable.ReadEntry(567, 13296, 21);
		}

		public static string TextAt568()
		{
			return StringTable.Entries[568] ?? StringTable.ReadEntry(568, 13317, 15);
		}

		public static string TextAt569()
		{
			return StringTable.Entries[569] ?? StringTable.ReadEntry(569, 13332, 16);
		}

		public static string TextAt570()
		{
			return StringTable.Entries[570] ?? StringTable.ReadEntry(570, 13348, 7);
		}

		public static string TextAt571()
		{
			return StringTable.Entries[571] ?? StringTable.ReadEntry(571, 13355, 18);
		}

		public static string TextAt572()
		{
			return StringTable.Entries[572] ?? StringTable.ReadEntry(572, 13373, 12);
		}

		public static string TextAt573()
		{
			return StringTable.Entries[573] ?? StringTable.ReadEntry(573, 13385, 9);
		}

		public static string TextAt574()
		{
			// Entries 574 through 579 are all short spans: 5, 4, 3, 4, 4 and 3. Their offsets run
			// 13394, 13399, 13403, 13406, 13410 and 13414, ending at 13417.
			return StringTable.Entries[574] ?? StringTable.ReadEntry(574, 13394, 5);
		}

		public static string TextAt575()
		{
			return StringTable.Entries[575] ?? StringTable.ReadEntry(575, 13399, 4);
		}

		public static string TextAt576()
		{
			// 13399 + 4 = 13403. This entry's 3 then gives 13406.
			return StringTable.Entries[576] ?? StringTable.ReadEntry(576, 13403, 3);
		}

		public static string TextAt577()
		{
			return StringTable.Entries[577] ?? StringTable.ReadEntry(577, 13406, 4);
		}

		public static string TextAt578()
		{
			return StringTable.Entries[578] ?? StringTable.ReadEntry(578, 13410, 4);
		}

		public static string TextAt579()
		{
			// 13414 + 3 = 13417, where the length-10 entry 580 starts.
			return StringTable.Entries[579] ?? StringTable.ReadEntry(579, 13414, 3);
		}

		public static string TextAt580()
		{
			return StringTable.Entries[580] ?? StringTable.ReadEntry(580, 13417, 10);
		}

		public static string TextAt581()
		{
			// Length 36 from 13427 stops at 13463.
			return StringTable.Entries[581] ?? StringTable.ReadEntry(581, 13427, 36);
		}

		public static string TextAt582()
		{
			return StringTable.Entries[582] ?? StringTable.ReadEntry(582, 13463, 22);
		}

		public static string TextAt583()
		{
			return StringTable.Entries[583] ?? StringTable.ReadEntry(583, 13485, 19);
		}

		public static string TextAt584()
		{
			return StringTable.Entries[584] ?? StringTable.ReadEntry(584, 13504, 14);
		}

		public static string TextAt585()
		{
			return StringTable.Entries[585] ?? StringTable.ReadEntry(585, 13518, 4);
		}

		public static string TextAt586()
		{
			return StringTable.Entries[586] ?? StringTable.ReadEntry(586, 13522, 3);
		}

		public static string TextAt587()
		{
			// A length-2 span from 13525 to 13527, which is entry 588's start.
			return StringTable.Entries[587] ?? StringTable.ReadEntry(587, 13525, 2);
		}

		public static string TextAt588()
		{
			return StringTable.Entries[588] ?? StringTable.ReadEntry(588, 13527, 14);
		}

		public static string TextAt589()
		{
			return StringTable.Entries[589] ?? StringTable.ReadEntry(589, 13541, 13);
		}

		public static string TextAt590()
		{
			return StringTable.Entries[590] ?? StringTable.ReadEntry(590, 13554, 20);
		}

		public static string TextAt591()
		{
			return StringTable.Entries[591] ?? StringTable.ReadEntry(591, 13574, 24);
		}

		public static string TextAt592()
		{
			return StringTable.Entries[592] ?? StringTable.ReadEntry(592, 13598, 6);
		}

		public static string TextAt593()
		{
			return StringTable.Entries[593] ?? StringTable.ReadEntry(593, 13604, 8);
		}

		public static string TextAt594()
		{
			return StringTable.Entries[594] ?? StringTable.ReadEntry(594, 13612, 16);
		}

		public static string TextAt595()
		{
			return StringTable.Entries[595] ?? StringTable.ReadEntry(595, 13628, 9);
		}

		public static string TextAt596()
		{
			return StringTable.Entries[596] ?? StringTable.ReadEntry(596, 13637, 10);
		}

		public static string TextAt597()
		{
			return StringTable.Entries[597] ?? StringTable.ReadEntry(597, 13647, 3);
		}

		public static string TextAt598()
		{
			return StringTable.Entries[598] ?? StringTable.ReadEntry(598, 13650, 7);
		}

		public static string TextAt599()
		{
			return StringTable.Entries[599] ?? StringTable.ReadEntry(599, 13657, 7);
		}

		public static string TextAt600()
		{
			return StringTable.Entries[600] ?? StringTable.ReadEntry(600, 13664, 21);
		}

		public static string TextAt601()
		{
			return StringTable.Entries[601] ?? StringTable.ReadEntry(601, 13685, 19);
		}

		public static string TextAt602()
		{
			return StringTable.Entries[602] ?? StringTable.ReadEntry(602, 13704, 16);
		}

		public static string TextAt603()
		{
			return StringTable.Entries[603] ?? StringTable.ReadEntry(603, 13720, 10);
		}

		public static string TextAt604()
		{
			return StringTable.Entries[604] ?? StringTable.ReadEntry(604, 13730, 13);
		}

		public static string TextAt605()
		{
			return StringTable.Entries[605] ?? StringTable.ReadEntry(605, 13743, 18);
		}

		public static string TextAt606()
		{
			return StringTable.Entries[606] ?? StringTable.ReadEntry(606, 13761, 15);
		}

		public static string TextAt607()
		{
			return StringTable.Entries[607] ?? StringTable.ReadEntry(607, 13776, 12);
		}

		public static string TextAt608()
		{
			// Entries 608 and 609 are both length 6, at 13788 and 13794. Entry 610 takes over at
			// 13800.
			return StringTable.Entries[608] ?? StringTable.ReadEntry(608, 13788, 6);
		}

		public static string TextAt609()
		{
			return StringTable.Entries[609] ?? StringTable.ReadEntry(609, 13794, 6);
		}

		public static string TextAt610()
		{
			// Entries 610 and 611 are both length 10: 13800 to 13810, then 13810 to 13820.
			return StringTable.Entries[610] ?? StringTable.ReadEntry(610, 13800, 10);
		}

		public static string TextAt611()
		{
			return StringTable.Entries[611] ?? StringTable.ReadEntry(611, 13810, 10);
		}

		public static string TextAt612()
		{
			// Entries 612 and 613 are both length 4, at 13820 and 13824. The next offset is 13828.
			return StringTable.Entries[612] ?? StringTable.ReadEntry(612, 13820, 4);
		}

		public static string TextAt613()
		{
			return StringTable.Entries[613] ?? StringTable.ReadEntry(613, 13824, 4);
		}

		public static string TextAt614()
		{
			return StringTable.Entries[614] ?? StringTable.ReadEntry(614, 13828, 8);
		}

		public static string TextAt615()
		{
			// Entries 615, 616 and 617 each have length 3. They start at 13836, 13839 and 13842,
			// and the run closes at 13845.
			return StringTable.Entries[615] ?? StringTable.ReadEntry(615, 13836, 3);
		}

		public static string TextAt616()
		{
			return StringTable.Entries[616] ?? StringTable.ReadEntry(616, 13839, 3);
		}

		public static string TextAt617()
		{
			// 13842 + 3 = 13845, the offset TextAt618 passes.
			return StringTable.Entries[617] ?? StringTable.ReadEntry(617, 13842, 3);
		}

		public static string TextAt618()
		{
			return StringTable.Entries[618] ?? StringTable.ReadEntry(618, 13845, 9);
		}

		public static string TextAt619()
		{
			return StringTable.Entries[619] ?? StringTable.ReadEntry(619, 13854, 9);
		}

		public static string TextAt620()
		{
			return StringTable.Entries[620] ?? StringTable.ReadEntry(620, 13863, 15);
		}

		public static string TextAt621()
		{
			return StringTable.Entries[621] ?? StringTable.ReadEntry(621, 13878, 7);
		}

		public static string TextAt622()
		{
			// Entries 622 and 623 both have length 5: 13885 to 13890, then 13890 to 13895.
			return StringTable.Entries[622] ?? StringTable.ReadEntry(622, 13885, 5);
		}

		public static string TextAt623()
		{
			return StringTable.Entries[623] ?? StringTable.ReadEntry(623, 13890, 5);
		}

		public static string TextAt624()
		{
			return StringTable.Entries[624] ?? StringTable.ReadEntry(624, 13895, 10);
		}

		public static string TextAt625()
		{
			return StringTable.Entries[625] ?? StringTable.ReadEntry(625, 13905, 3);
		}

		public static string TextAt626()
		{
			return StringTable.Entries[626] ?? StringTable.ReadEntry(626, 13908, 14);
		}

		public static string TextAt627()
		{
			return StringTable.Entries[627] ?? StringTable.ReadEntry(627, 13922, 3);
		}

		public static string TextAt628()
		{
			// 13925 + 34 = 13959.
			return StringTable.Entries[628] ?? StringTable.ReadEntry(628, 13925, 34);
		}

		public static string TextAt629()
		{
			return StringTable.Entries[629] ?? StringTable.ReadEntry(629, 13959, 9);
		}

		public static string TextAt630()
		{
			return StringTable.Entries[630] ?? StringTable.ReadEntry(630, 13968, 18);
		}

		public static string TextAt631()
		{
			return StringTable.Entries[631] ?? StringTable.ReadEntry(631, 13986, 17);
		}

		public static string TextAt632()
		{
			return StringTable.Entries[632] ?? StringTable.ReadEntry(632, 14003, 16);
		}

		public static string TextAt633()
		{
			return StringTable.Entries[633] ?? StringTable.ReadEntry(633, 14019, 23);
		}

		public static string TextAt634()
		{
			return StringTable.Entries[634] ?? StringTable.ReadEntry(634, 14042, 10);
		}

		public static string TextAt635()
		{
			return StringTable.Entries[635] ?? StringTable.ReadEntry(635, 14052, 18);
		}

		public static string TextAt636()
		{
			return StringTable.Entries[636] ?? StringTable.ReadEntry(636, 14070, 13);
		}

		public static string TextAt637()
		{
			return StringTable.Entries[637] ?? StringTable.ReadEntry(637, 14083, 20);
		}

		public static string TextAt638()
		{
			return StringTable.Entries[638] ?? StringTable.ReadEntry(638, 14103, 11);
		}

		public static string TextAt639()
		{
			return StringTable.Entries[639] ?? StringTable.ReadEntry(639, 14114, 6);
		}

		public static string TextAt640()
		{
			// Length 83 from 14120 ends at 14203, where entry 641 starts.
			return StringTable.Entries[640] ?? StringTable.ReadEntry(640, 14120, 83);
		}

		public static string TextAt641()
		{
			return StringTable.Entries[641] ?? StringTable.ReadEntry(641, 14203, 33);
		}

		public static string TextAt642()
		{
			return StringTable.Entries[642] ?? StringTable.ReadEntry(642, 14236, 17);
		}

		public static string TextAt643()
		{
			return StringTable.Entries[643] ?? StringTable.ReadEntry(643, 14253, 10);
		}

		public static string TextAt644()
		{
			return StringTable.Entries[644] ?? StringTable.ReadEntry(644, 14263, 3);
		}

		public static string TextAt645()
		{
			return StringTable.Entries[645] ?? StringTable.ReadEntry(645, 14266, 10);
		}

		public static string TextAt646()
		{
			return StringTable.Entries[646] ?? StringTable.ReadEntry(646, 14276, 40);
		}

		public static string TextAt647()
		{
			return StringTable.Entries[647] ?? StringTable.ReadEntry(647, 14316, 11);
		}

		public static string TextAt648()
		{
			return StringTable.Entries[648] ?? StringTable.ReadEntry(648, 14327, 15);
		}

		public static string TextAt649()
		{
			// Entries 649 and 651 share length 44 but sit at 14342 and 14396. Entry 650's 10 units
			// lie between them, from 14386 to 14396.
			return StringTable.Entries[649] ?? StringTable.ReadEntry(649, 14342, 44);
		}

		public static string TextAt650()
		{
			return StringTable.Entries[650] ?? StringTable.ReadEntry(650, 14386, 10);
		}

		public static string TextAt651()
		{
			// 14396 + 44 = 14440, the start of entry 652.
			return StringTable.Entries[651] ?? StringTable.ReadEntry(651, 14396, 44);
		}

		public static string TextAt652()
		{
			return StringTable.Entries[652] ?? StringTable.ReadEntry(652, 14440, 6);
		}

		public static string TextAt653()
		{
			return StringTable.Entries[653] ?? StringTable.ReadEntry(653, 14446, 25);
		}

		public static string TextAt654()
		{
			return StringTable.Entries[654] ?? StringTable.ReadEntry(654, 14471, 16);
		}

		public static string TextAt655()
		{
			return StringTable.Entries[655] ?? StringTable.ReadEntry(655, 14487, 11);
		}

		public static string TextAt656()
		{
			return StringTable.Entries[656] ?? StringTable.ReadEntry(656, 14498, 19);
		}

		public static string TextAt657()
		{
			return StringTable.Entries[657] ?? StringTable.ReadEntry(657, 14517, 20);
		}

		public static string TextAt658()
		{
			return StringTable.Entries[658] ?? StringTable.ReadEntry(658, 14537, 22);
		}

		public static string TextAt659()
		{
			return StringTable.Entries[659] ?? StringTable.ReadEntry(659, 14559, 36);
		}

		public static string TextAt660()
		{
			return StringTable.Entries[660] ?? StringTable.ReadEntry(660, 14595, 29);
		}

		public static string TextAt661()
		{
			return StringTable.Entries[661] ?? StringTable.ReadEntry(661, 14624, 23);
		}

		public static string TextAt662()
		{
			return StringTable.Entries[662] ?? StringTable.ReadEntry(662, 14647, 16);
		}

		public static string TextAt663()
		{
			return StringTable.Entries[663] ?? StringTable.ReadEntry(663, 14663, 20);
		}

		public static string TextAt664()
		{
			return StringTable.Entries[664] ?? StringTable.ReadEntry(664, 14683, 12);
		}

		public static string TextAt665()
		{
			return StringTable.Entries[665] ?? StringTable.ReadEntry(665, 14695, 10);
		}

		public static string TextAt666()
		{
			return StringTable.Entries[666] ?? StringTable.ReadEntry(666, 14705, 12);
		}

		public static string TextAt667()
		{
			return StringTable.Entries[667] ?? StringTable.ReadEntry(667, 14717, 10);
		}

		public static string TextAt668()
		{
			// A length-2 span at 14727. It is followed by the length-1 entry 669 at 14729.
			return StringTable.Entries[668] ?? StringTable.ReadEntry(668, 14727, 2);
		}

		public static string TextAt669()
		{
			// Length 1 at 14729. Entry 670 resumes the chain at 14730.
			return StringTable.Entries[669] ?? StringTable.ReadEntry(669, 14729, 1);
		}

		public static string TextAt670()
		{
			return StringTable.Entries[670] ?? StringTable.ReadEntry(670, 14730, 20);
		}

		public static string TextAt671()
		{
			return StringTable.Entries[671] ?? StringTable.ReadEntry(671, 14750, 7);
		}

		public static string TextAt672()
		{
			return StringTable.Entries[672] ?? StringTable.ReadEntry(672, 14757, 11);
		}

		public static string TextAt673()
		{
			return StringTable.Entries[673] ?? StringTable.ReadEntry(673, 14768, 10);
		}

		public static string TextAt674()
		{
			return StringTable.Entries[674] ?? StringTable.ReadEntry(674, 14778, 10);
		}

		public static string TextAt675()
		{
			return StringTable.Entries[675] ?? StringTable.ReadEntry(675, 14788, 14);
		}

		public static string TextAt676()
		{
			return StringTable.Entries[676] ?? StringTable.ReadEntry(676, 14802, 17);
		}

		public static string TextAt677()
		{
			return StringTable.Entries[677] ?? StringTable.ReadEntry(677, 14819, 19);
		}

		public static string TextAt678()
		{
			return StringTable.Entries[678] ?? StringTable.ReadEntry(678, 14838, 12);
		}

		public static string TextAt679()
		{
			return StringTable.Entries[679] ?? StringTable.ReadEntry(679, 14850, 15);
		}

		public static string TextAt680()
		{
			return StringTable.Entries[680] ?? StringTable.ReadEntry(680, 14865, 36);
		}

		public static string TextAt681()
		{
			return StringTable.Entries[681] ?? StringTable.ReadEntry(681, 14901, 43);
		}

		public static string TextAt682()
		{
			// 14944 + 47 = 14991, where entry 683 begins.
			return StringTable.Entries[682] ?? StringTable.ReadEntry(682, 14944, 47);
		}

		public static string TextAt683()
		{
			return StringTable.Entries[683] ?? StringTable.ReadEntry(683, 14991, 44);
		}

		public static string TextAt684()
		{
			return StringTable.Entries[684] ?? StringTable.ReadEntry(684, 15035, 28);
		}

		public static string TextAt685()
		{
			// A short span of 5, from 15063 to 15068, between two longer neighbours.
			return StringTable.Entries[685] ?? StringTable.ReadEntry(685, 15063, 5);
		}

		public static string TextAt686()
		{
			return StringTable.Entries[686] ?? StringTable.ReadEntry(686, 15068, 33);
		}

		public static string TextAt687()
		{
			return StringTable.Entries[687] ?? StringTable.ReadEntry(687, 15101, 28);
		}

		public static string TextAt688()
		{
			return StringTable.Entries[688] ?? StringTable.ReadEntry(688, 15129, 43);
		}

		public static string TextAt689()
		{
			return StringTable.Entries[689] ?? StringTable.ReadEntry(689, 15172, 11);
		}

		public static string TextAt690()
		{
			return StringTable.Entries[690] ?? StringTable.ReadEntry(690, 15183, 16);
		}

		public static string TextAt691()
		{
			return StringTable.Entries[691] ?? StringTable.ReadEntry(691, 15199, 15);
		}

		public static string TextAt692()
		{
			return StringTable.Entries[692] ?? StringTable.ReadEntry(692, 15214, 20);
		}

		public static string TextAt693()
		{
			return StringTable.Entries[693] ?? StringTable.ReadEntry(693, 15234, 23);
		}

		public static string TextAt694()
		{
			return StringTable.Entries[694] ?? StringTable.ReadEntry(694, 15257, 31);
		}

		public static string TextAt695()
		{
			return StringTable.Entries[695] ?? StringTable.ReadEntry(695, 15288, 28);
		}

		public static string TextAt696()
		{
			return StringTable.Entries[696] ?? StringTable.ReadEntry(696, 15316, 16);
		}

		public static string TextAt697()
		{
			return StringTable.Entries[697] ?? StringTable.ReadEntry(697, 15332, 39);
		}

		public static string TextAt698()
		{
			return StringTable.Entries[698] ?? StringTable.ReadEntry(698, 15371, 11);
		}

		public static string TextAt699()
		{
			return StringTable.Entries[699] ?? StringTable.ReadEntry(699, 15382, 39);
		}

		public static string TextAt700()
		{
			return StringTable.Entries[700] ?? StringTable.ReadEntry(700, 15421, 22);
		}

		public static string TextAt701()
		{
			// Length 61 from 15443 reaches 15504, the start of entry 702.
			return StringTable.Entries[701] ?? StringTable.ReadEntry(701, 15443, 61);
		}

		public static string TextAt702()
		{
			return StringTable.Entries[702] ?? StringTable.ReadEntry(702, 15504, 30);
		}

		public static string TextAt703()
		{
			return StringTable.Entries[703] ?? StringTable.ReadEntry(703, 15534, 37);
		}

		public static string TextAt704()
		{
			return StringTable.Entries[704] ?? StringTable.ReadEntry(704, 15571, 44);
		}

		public static string TextAt705()
		{
			return StringTable.Entries[705] ?? StringTable.ReadEntry(705, 15615, 15);
		}

		public static string TextAt706()
		{
			return StringTable.Entries[706] ?? StringTable.ReadEntry(706, 15630, 34);
		}

		public static string TextAt707()
		{
			return StringTable.Entries[707] ?? StringTable.ReadEntry(707, 15664, 41);
		}

		public static string TextAt708()
		{
			return StringTable.Entries[708] ?? StringTable.ReadEntry(708, 15705, 32);
		}

		public static string TextAt709()
		{
			return StringTable.Entries[709] ?? StringTable.ReadEntry(709, 15737, 35);
		}

		public static string TextAt710()
		{
			// 15772 + 96 = 15868, where the length-8 entry 711 starts.
			return StringTable.Entries[710] ?? StringTable.ReadEntry(710, 15772, 96);
		}

		public static string TextAt711()
		{
			return StringTable.Entries[711] ?? StringTable.ReadEntry(711, 15868, 8);
		}

		public static string TextAt712()
		{
			return StringTable.Entries[712] ?? StringTable.ReadEntry(712, 15876, 11);
		}

		public static string TextAt713()
		{
			return StringTable.Entries[713] ?? StringTable.ReadEntry(713, 15887, 12);
		}

		public static string TextAt714()
		{
			return StringTable.Entries[714] ?? StringTable.ReadEntry(714, 15899, 5);
		}

		public static string TextAt715()
		{
			return StringTable.Entries[715] ?? StringTable.ReadEntry(715, 15904, 39);
		}

		public static string TextAt716()
		{
			// Length 1 at 15943. Entry 717, of length 2, follows at 15944 and ends at 15946.
			return StringTable.Entries[716] ?? StringTable.ReadEntry(716, 15943, 1);
		}

		public static string TextAt717()
		{
			// 15944 + 2 = 15946, where the length-42 entry 718 starts.
			return StringTable.Entries[717] ?? StringTable.ReadEntry(717, 15944, 2);
		}

		public static string TextAt718()
		{
			return StringTable.Entries[718] ?? StringTable.ReadEntry(718, 15946, 42);
		}

		public static string TextAt719()
		{
			return StringTable.Entries[719] ?? StringTable.ReadEntry(719, 15988, 50);
		}

		public static string TextAt720()
		{
			return StringTable.Entries[720] ?? StringTable.ReadEntry(720, 16038, 46);
		}

		public static string TextAt721()
		{
			return StringTable.Entries[721] ?? StringTable.ReadEntry(721, 16084, 48);
		}

		public static string TextAt722()
		{
			// 16132 + 68 = 16200, entry 723's offset.
			return StringTable.Entries[722] ?? StringTable.ReadEntry(722, 16132, 68);
		}

		public static string TextAt723()
		{
			return StringTable.Entries[723] ?? StringTable.ReadEntry(723, 16200, 32);
		}

		public static string TextAt724()
		{
			return StringTable.Entries[724] ?? StringTable.ReadEntry(724, 16232, 8);
		}

		public static string TextAt725()
		{
			return StringTable.Entries[725] ?? StringTable.ReadEntry(725, 16240, 12);
		}

		public static string TextAt726()
		{
			return StringTable.Entries[726] ?? StringTable.ReadEntry(726, 16252, 10);
		}

		public static string TextAt727()
		{
			return StringTable.Entries[727] ?? StringTable.ReadEntry(727, 16262, 13);
		}

		public static string TextAt728()
		{
			return StringTable.Entries[728] ?? StringTable.ReadEntry(728, 16275, 17);
		}

		public static string TextAt729()
		{
			// A length-2 span from 16292 to 16294.
			return StringTable.Entries[729] ?? StringTable.ReadEntry(729, 16292, 2);
		}

		public static string TextAt730()
		{
			return StringTable.Entries[730] ?? StringTable.ReadEntry(730, 16294, 36);
		}

		public static string TextAt731()
		{
			return StringTable.Entries[731] ?? StringTable.ReadEntry(731, 16330, 23);
		}

		public static string TextAt732()
		{
			return StringTable.Entries[732] ?? StringTable.ReadEntry(732, 16353, 6);
		}

		public static string TextAt733()
		{
			// Length 81 from 16359 stops at 16440, where entry 734 starts.
			return StringTable.Entries[733] ?? StringTable.ReadEntry(733, 16359, 81);
		}

		public static string TextAt734()
		{
			return StringTable.Entries[734] ?? StringTable.ReadEntry(734, 16440, 38);
		}

		public static string TextAt735()
		{
			return StringTable.Entries[735] ?? StringTable.ReadEntry(735, 16478, 18);
		}

		public static string TextAt736()
		{
			return StringTable.Entries[736] ?? StringTable.ReadEntry(736, 16496, 18);
		}

		public static string TextAt737()
		{
			return StringTable.Entries[737] ?? StringTable.ReadEntry(737, 16514, 20);
		}

		public static string TextAt738()
		{
			// 16534 + 69 = 16603.
			return StringTable.Entries[738] ?? StringTable.ReadEntry(738, 16534, 69);
		}

		public static string TextAt739()
		{
			return StringTable.Entries[739] ?? StringTable.ReadEntry(739, 16603, 27);
		}

		public static string TextAt740()
		{
			// Entries 740 and 741 are short spans of 4 and 3. From 16630 they reach 16634 and then
			// 16637.
			return StringTable.Entries[740] ?? StringTable.ReadEntry(740, 16630, 4);
		}

		public static string TextAt741()
		{
			return StringTable.Entries[741] ?? StringTable.ReadEntry(741, 16634, 3);
		}

		public static string TextAt742()
		{
			return StringTable.Entries[742] ?? StringTable.ReadEntry(742, 16637, 36);
		}

		public static string TextAt743()
		{
			return StringTable.Entries[743] ?? StringTable.ReadEntry(743, 16673, 42);
		}

		public static string TextAt744()
		{
			return StringTable.Entries[744] ?? StringTable.ReadEntry(744, 16715, 6);
		}

		public static string TextAt745()
		{
			return StringTable.Entries[745] ?? StringTable.ReadEntry(745, 16721, 10);
		}

		public static string TextAt746()
		{
			return StringTable.Entries[746] ?? StringTable.ReadEntry(746, 16731, 29);
		}

		public static string TextAt747()
		{
			// A length-5 span from 16760 to 16765, which is where the final entry starts.
			return StringTable.Entries[747] ?? StringTable.ReadEntry(747, 16760, 5);
		}

		/// <summary>
		/// The last accessor here. 16765 + 25 = 16790 closes the span covered by entries 375
		/// through 748. Any entry appended after this one would start at 16790 to keep the chain
		/// unbroken.
		/// </summary>
		public static string TextAt748()
		{
			// As in every accessor above, a non-null slot 748 is returned as it stands. Only a
			// null slot leads to ReadEntry(748, 16765, 25).
			return StringTable.Entries[748] ?? StringTable.ReadEntry(748, 16765, 25);
		}
	}
}

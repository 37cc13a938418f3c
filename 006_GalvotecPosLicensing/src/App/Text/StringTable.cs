/*
 * Returns cached strings from the shared Entries store, each accessor owning one slot whose hex
 * index equals the decimal number in its name (ResolveString749 uses 0x2ed, which is 749). When
 * the slot holds null, the accessor calls afq with that same index and two more numbers, writes
 * the result back into the slot, then returns it, so later calls read the slot without calling afq
 * again. Each call's second argument equals the previous call's second argument plus its third,
 * running unbroken from 0x4196 to 0x4829 here. No accessor calls another, so they may run in any
 * order. Nothing locks the slots: two threads finding a slot empty together can both call afq, and
 * the slot keeps whichever write lands last.
 */
namespace App.Text
{
    internal partial class StringTable
    {
        /// <summary>
        /// Slot 0x2ed is 749, matching the name; every accessor below repeats this read,
        /// fill-if-null, return sequence on its own slot.
        /// </summary>
        public static string ResolveString749()
        {
            // Reading the slot first keeps afq off the path once the slot has been filled.
            var text = Entries[0x2ed];
            // Only null triggers afq; any non-null value already in the slot is returned
            // unchanged, so second and later calls cost one indexed read.
            if (text == null)
            {
                // The assignment expression yields the value it stores, so text and Entries[0x2ed]
                // end up holding the same reference. If afq returns null, the slot stays null and
                // every later call runs afq again.
                text = (Entries[0x2ed] = afq(0x2ed, 0x4196, 0x18));
            }
            // Returns the local rather than re-reading Entries, so a write to the slot by another
            // thread after the check does not change this call's result.
            return text;
        }

        public static string ResolveString750()
        {
            var text = Entries[0x2ee];
            if (text == null)
            {
                // 0x41ae = 0x4196 + 0x18, the previous call's second argument plus its third; slot
                // 0x2ee is 750.
                text = (Entries[0x2ee] = afq(0x2ee, 0x41ae, 0x2d));
            }
            return text;
        }

        public static string ResolveString751()
        {
            var text = Entries[0x2ef];
            if (text == null)
            {
                // 0x41db = 0x41ae + 0x2d; slot 0x2ef is 751.
                text = (Entries[0x2ef] = afq(0x2ef, 0x41db, 0x4c));
            }
            return text;
        }

        public static string ResolveString752()
        {
            var text = Entries[0x2f0];
            if (text == null)
            {
                // 0x4227 = 0x41db + 0x4c, following from the third argument passed for slot 0x2ef.
                text = (Entries[0x2f0] = afq(0x2f0, 0x4227, 0x11));
            }
            return text;
        }

        public static string ResolveString753()
        {
            var text = Entries[0x2f1];
            if (text == null)
            {
                // 0x4238 = 0x4227 + 0x11; slot 0x2f1 is 753.
                text = (Entries[0x2f1] = afq(0x2f1, 0x4238, 0xc));
            }
            return text;
        }

        public static string ResolveString754()
        {
            var text = Entries[0x2f2];
            if (text == null)
            {
                // 0x4244 = 0x4238 + 0xc.
                text = (Entries[0x2f2] = afq(0x2f2, 0x4244, 0x18));
            }
            return text;
        }

        public static string ResolveString755()
        {
            var text = Entries[0x2f3];
            if (text == null)
            {
                // 0x425c = 0x4244 + 0x18; 0x3 is the smallest third argument in this run, shared
                // with slots 0x2fa, 0x302, 0x30a, 0x314 and 0x327.
                text = (Entries[0x2f3] = afq(0x2f3, 0x425c, 0x3));
            }
            return text;
        }

        public static string ResolveString756()
        {
            var text = Entries[0x2f4];
            if (text == null)
            {
                // 0x425f = 0x425c + 0x3; slot 0x2f4 is 756.
                text = (Entries[0x2f4] = afq(0x2f4, 0x425f, 0x7));
            }
            return text;
        }

        public static string ResolveString757()
        {
            var text = Entries[0x2f5];
            if (text == null)
            {
                // 0x4266 = 0x425f + 0x7.
                text = (Entries[0x2f5] = afq(0x2f5, 0x4266, 0x10));
            }
            return text;
        }

        public static string ResolveString758()
        {
            var text = Entries[0x2f6];
            if (text == null)
            {
                text = (Entries[0x2f6] = afq(0x2f6, 0x4276, 0x9));
            }
            return text;
        }

        public static string ResolveString759()
        {
            var text = Entries[0x2f7];
            if (text == null)
            {
                // 0x427f = 0x4276 + 0x9; slot 0x2f7 is 759.
                text = (Entries[0x2f7] = afq(0x2f7, 0x427f, 0x21));
            }
            return text;
        }

        public static string ResolveString760()
        {
            var text = Entries[0x2f8];
            if (text == null)
            {
                text = (Entries[0x2f8] = afq(0x2f8, 0x42a0, 0x20));
            }
            return text;
        }

        public static string ResolveString761()
        {
            var text = Entries[0x2f9];
            if (text == null)
            {
                // 0x42c0 = 0x42a0 + 0x20; the third argument 0x53, which is 83, is the largest in
                // this run, so the next call uses 0x42c0 + 0x53 = 0x4313.
                text = (Entries[0x2f9] = afq(0x2f9, 0x42c0, 0x53));
            }
            return text;
        }

        public static string ResolveString762()
        {
            var text = Entries[0x2fa];
            if (text == null)
            {
                text = (Entries[0x2fa] = afq(0x2fa, 0x4313, 0x3));
            }
            return text;
        }

        public static string ResolveString763()
        {
            var text = Entries[0x2fb];
            if (text == null)
            {
                text = (Entries[0x2fb] = afq(0x2fb, 0x4316, 0x9));
            }
            return text;
        }

        public static string ResolveString764()
        {
            var text = Entries[0x2fc];
            if (text == null)
            {
                // 0x431f = 0x4316 + 0x9; slot 0x2fc is 764.
                text = (Entries[0x2fc] = afq(0x2fc, 0x431f, 0xa));
            }
            return text;
        }

        public static string ResolveString765()
        {
            var text = Entries[0x2fd];
            if (text == null)
            {
                // 0x4329 = 0x431f + 0xa.
                text = (Entries[0x2fd] = afq(0x2fd, 0x4329, 0xe));
            }
            return text;
        }

        public static string ResolveString766()
        {
            var text = Entries[0x2fe];
            if (text == null)
            {
                text = (Entries[0x2fe] = afq(0x2fe, 0x4337, 0x12));
            }
            return text;
        }

        public static string ResolveString767()
        {
            var text = Entries[0x2ff];
            if (text == null)
            {
                // 0x4349 = 0x4337 + 0x12.
                text = (Entries[0x2ff] = afq(0x2ff, 0x4349, 0x7));
            }
            return text;
        }

        public static string ResolveString768()
        {
            var text = Entries[0x300];
            if (text == null)
            {
                // Slot 0x300 is 768: the hex index rolls over from 0x2ff while the name steps from
                // 767 to 768; 0x4350 = 0x4349 + 0x7.
                text = (Entries[0x300] = afq(0x300, 0x4350, 0x11));
            }
            return text;
        }

        public static string ResolveString769()
        {
            var text = Entries[0x301];
            if (text == null)
            {
                text = (Entries[0x301] = afq(0x301, 0x4361, 0x4));
            }
            return text;
        }

        public static string ResolveString770()
        {
            var text = Entries[0x302];
            if (text == null)
            {
                text = (Entries[0x302] = afq(0x302, 0x4365, 0x3));
            }
            return text;
        }

        public static string ResolveString771()
        {
            var text = Entries[0x303];
            if (text == null)
            {
                // 0x4368 = 0x4365 + 0x3; slot 0x303 is 771.
                text = (Entries[0x303] = afq(0x303, 0x4368, 0x28));
            }
            return text;
        }

        public static string ResolveString772()
        {
            var text = Entries[0x304];
            if (text == null)
            {
                // 0x4390 = 0x4368 + 0x28; slot 0x304 is 772.
                text = (Entries[0x304] = afq(0x304, 0x4390, 0x2c));
            }
            return text;
        }

        public static string ResolveString773()
        {
            var text = Entries[0x305];
            if (text == null)
            {
                text = (Entries[0x305] = afq(0x305, 0x43bc, 0x4));
            }
            return text;
        }

        public static string ResolveString774()
        {
            var text = Entries[0x306];
            if (text == null)
            {
                // 0x43c0 = 0x43bc + 0x4.
                text = (Entries[0x306] = afq(0x306, 0x43c0, 0x27));
            }
            return text;
        }

        public static string ResolveString775()
        {
            var text = Entries[0x307];
            if (text == null)
            {
                text = (Entries[0x307] = afq(0x307, 0x43e7, 0xb));
            }
            return text;
        }

        public static string ResolveString776()
        {
            var text = Entries[0x308];
            if (text == null)
            {
                text = (Entries[0x308] = afq(0x308, 0x43f2, 0x23));
            }
            return text;
        }

        public static string ResolveString777()
        {
            var text = Entries[0x309];
            if (text == null)
            {
                // 0x4415 = 0x43f2 + 0x23; slot 0x309 is 777.
                text = (Entries[0x309] = afq(0x309, 0x4415, 0x1f));
            }
            return text;
        }

        public static string ResolveString778()
        {
            var text = Entries[0x30a];
            if (text == null)
            {
                text = (Entries[0x30a] = afq(0x30a, 0x4434, 0x3));
            }
            return text;
        }

        public static string ResolveString779()
        {
            var text = Entries[0x30b];
            if (text == null)
            {
                // 0x4437 = 0x4434 + 0x3.
                text = (Entries[0x30b] = afq(0x30b, 0x4437, 0x2c));
            }
            return text;
        }

        public static string ResolveString780()
        {
            var text = Entries[0x30c];
            if (text == null)
            {
                text = (Entries[0x30c] = afq(0x30c, 0x4463, 0x27));
            }
            return text;
        }

        public static string ResolveString781()
        {
            var text = Entries[0x30d];
            if (text == null)
            {
                // 0x448a = 0x4463 + 0x27; the third argument 0x36 is 54, so the next call uses
                // 0x448a + 0x36 = 0x44c0.
                text = (Entries[0x30d] = afq(0x30d, 0x448a, 0x36));
            }
            return text;
        }

        public static string ResolveString782()
        {
            var text = Entries[0x30e];
            if (text == null)
            {
                text = (Entries[0x30e] = afq(0x30e, 0x44c0, 0x2d));
            }
            return text;
        }

        public static string ResolveString783()
        {
            var text = Entries[0x30f];
            if (text == null)
            {
                text = (Entries[0x30f] = afq(0x30f, 0x44ed, 0xc));
            }
            return text;
        }

        public static string ResolveString784()
        {
            var text = Entries[0x310];
            if (text == null)
            {
                // 0x44f9 = 0x44ed + 0xc; slot 0x310 is 784.
                text = (Entries[0x310] = afq(0x310, 0x44f9, 0x26));
            }
            return text;
        }

        public static string ResolveString785()
        {
            var text = Entries[0x311];
            if (text == null)
            {
                text = (Entries[0x311] = afq(0x311, 0x451f, 0x1e));
            }
            return text;
        }

        public static string ResolveString786()
        {
            var text = Entries[0x312];
            if (text == null)
            {
                // 0x453d = 0x451f + 0x1e.
                text = (Entries[0x312] = afq(0x312, 0x453d, 0x7));
            }
            return text;
        }

        public static string ResolveString787()
        {
            var text = Entries[0x313];
            if (text == null)
            {
                // 0x4544 = 0x453d + 0x7.
                text = (Entries[0x313] = afq(0x313, 0x4544, 0x28));
            }
            return text;
        }

        public static string ResolveString788()
        {
            var text = Entries[0x314];
            if (text == null)
            {
                text = (Entries[0x314] = afq(0x314, 0x456c, 0x3));
            }
            return text;
        }

        public static string ResolveString789()
        {
            var text = Entries[0x315];
            if (text == null)
            {
                text = (Entries[0x315] = afq(0x315, 0x456f, 0xb));
            }
            return text;
        }

        public static string ResolveString790()
        {
            var text = Entries[0x316];
            if (text == null)
            {
                // 0x457a = 0x456f + 0xb; slot 0x316 is 790.
                text = (Entries[0x316] = afq(0x316, 0x457a, 0x18));
            }
            return text;
        }

        public static string ResolveString791()
        {
            var text = Entries[0x317];
            if (text == null)
            {
                text = (Entries[0x317] = afq(0x317, 0x4592, 0x17));
            }
            return text;
        }

        public static string ResolveString792()
        {
            var text = Entries[0x318];
            if (text == null)
            {
                text = (Entries[0x318] = afq(0x318, 0x45a9, 0x16));
            }
            return text;
        }

        public static string ResolveString793()
        {
            var text = Entries[0x319];
            if (text == null)
            {
                // 0x45bf = 0x45a9 + 0x16; the third arguments for slots 0x317 through 0x31c run
                // 0x17, 0x16, 0x15, 0x19, 0x1a, 0x1b.
                text = (Entries[0x319] = afq(0x319, 0x45bf, 0x15));
            }
            return text;
        }

        public static string ResolveString794()
        {
            var text = Entries[0x31a];
            if (text == null)
            {
                text = (Entries[0x31a] = afq(0x31a, 0x45d4, 0x19));
            }
            return text;
        }

        public static string ResolveString795()
        {
            var text = Entries[0x31b];
            if (text == null)
            {
                text = (Entries[0x31b] = afq(0x31b, 0x45ed, 0x1a));
            }
            return text;
        }

        public static string ResolveString796()
        {
            var text = Entries[0x31c];
            if (text == null)
            {
                // 0x4607 = 0x45ed + 0x1a.
                text = (Entries[0x31c] = afq(0x31c, 0x4607, 0x1b));
            }
            return text;
        }

        public static string ResolveString797()
        {
            var text = Entries[0x31d];
            if (text == null)
            {
                // 0x4622 = 0x4607 + 0x1b; slot 0x31d is 797.
                text = (Entries[0x31d] = afq(0x31d, 0x4622, 0x4a));
            }
            return text;
        }

        public static string ResolveString798()
        {
            var text = Entries[0x31e];
            if (text == null)
            {
                text = (Entries[0x31e] = afq(0x31e, 0x466c, 0x29));
            }
            return text;
        }

        public static string ResolveString799()
        {
            var text = Entries[0x31f];
            if (text == null)
            {
                // 0x4695 = 0x466c + 0x29.
                text = (Entries[0x31f] = afq(0x31f, 0x4695, 0x3e));
            }
            return text;
        }

        public static string ResolveString800()
        {
            var text = Entries[0x320];
            if (text == null)
            {
                // Slot 0x320 is 800; 0x46d3 = 0x4695 + 0x3e.
                text = (Entries[0x320] = afq(0x320, 0x46d3, 0x6));
            }
            return text;
        }

        public static string ResolveString801()
        {
            var text = Entries[0x321];
            if (text == null)
            {
                text = (Entries[0x321] = afq(0x321, 0x46d9, 0x12));
            }
            return text;
        }

        public static string ResolveString802()
        {
            var text = Entries[0x322];
            if (text == null)
            {
                // 0x46eb = 0x46d9 + 0x12.
                text = (Entries[0x322] = afq(0x322, 0x46eb, 0x3c));
            }
            return text;
        }

        public static string ResolveString803()
        {
            var text = Entries[0x323];
            if (text == null)
            {
                // 0x4727 = 0x46eb + 0x3c; slot 0x323 is 803.
                text = (Entries[0x323] = afq(0x323, 0x4727, 0x1b));
            }
            return text;
        }

        public static string ResolveString804()
        {
            var text = Entries[0x324];
            if (text == null)
            {
                text = (Entries[0x324] = afq(0x324, 0x4742, 0x16));
            }
            return text;
        }

        public static string ResolveString805()
        {
            var text = Entries[0x325];
            if (text == null)
            {
                // 0x4758 = 0x4742 + 0x16; slot 0x325 is 805.
                text = (Entries[0x325] = afq(0x325, 0x4758, 0x15));
            }
            return text;
        }

        public static string ResolveString806()
        {
            var text = Entries[0x326];
            if (text == null)
            {
                text = (Entries[0x326] = afq(0x326, 0x476d, 0x4));
            }
            return text;
        }

        public static string ResolveString807()
        {
            var text = Entries[0x327];
            if (text == null)
            {
                text = (Entries[0x327] = afq(0x327, 0x4771, 0x3));
            }
            return text;
        }

        public static string ResolveString808()
        {
            var text = Entries[0x328];
            if (text == null)
            {
                // 0x4774 = 0x4771 + 0x3.
                text = (Entries[0x328] = afq(0x328, 0x4774, 0x17));
            }
            return text;
        }

        public static string ResolveString809()
        {
            var text = Entries[0x329];
            if (text == null)
            {
                // 0x478b = 0x4774 + 0x17; slot 0x329 is 809.
                text = (Entries[0x329] = afq(0x329, 0x478b, 0x44));
            }
            return text;
        }

        public static string ResolveString810()
        {
            var text = Entries[0x32a];
            if (text == null)
            {
                // 0x47cf = 0x478b + 0x44.
                text = (Entries[0x32a] = afq(0x32a, 0x47cf, 0xe));
            }
            return text;
        }

        public static string ResolveString811()
        {
            var text = Entries[0x32b];
            if (text == null)
            {
                text = (Entries[0x32b] = afq(0x32b, 0x47dd, 0x14));
            }
            return text;
        }

        public static string ResolveString812()
        {
            var text = Entries[0x32c];
            if (text == null)
            {
                // 0x47f1 = 0x47dd + 0x14.
                text = (Entries[0x32c] = afq(0x32c, 0x47f1, 0x8));
            }
            return text;
        }

        public static string ResolveString813()
        {
            var text = Entries[0x32d];
            if (text == null)
            {
                // 0x47f9 = 0x47f1 + 0x8; slot 0x32d is 813.
                text = (Entries[0x32d] = afq(0x32d, 0x47f9, 0x5));
            }
            return text;
        }

        public static string ResolveString814()
        {
            var text = Entries[0x32e];
            if (text == null)
            {
                text = (Entries[0x32e] = afq(0x32e, 0x47fe, 0xc));
            }
            return text;
        }

        public static string ResolveString815()
        {
            var text = Entries[0x32f];
            if (text == null)
            {
                // 0x480a = 0x47fe + 0xc; slot 0x32f is 815.
                text = (Entries[0x32f] = afq(0x32f, 0x480a, 0xf));
            }
            return text;
        }

        public static string ResolveString816()
        {
            var text = Entries[0x330];
            if (text == null)
            {
                // 0x4819 = 0x480a + 0xf.
                text = (Entries[0x330] = afq(0x330, 0x4819, 0x10));
            }
            return text;
        }

        public static string ResolveString817()
        {
            var text = Entries[0x331];
            if (text == null)
            {
                // Slot 0x331 is 817, the highest here, and 0x4829 = 0x4819 + 0x10; like the
                // others, the value is cached on first success and returned directly afterwards.
                text = (Entries[0x331] = afq(0x331, 0x4829, 0x11));
            }
            return text;
        }
    }
}

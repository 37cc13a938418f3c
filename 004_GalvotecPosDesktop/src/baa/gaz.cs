// Hidden-string holder: the text sits in a byte block that is not decoded here. Accessors the
// code calls and the block does not hold are in gaz.Missing.cs and return their own names.
namespace baa;

internal partial class gaz
{
	/// <summary>
	/// Returns the entry in slot 7015 of aiqd when that entry is not null. Only a null entry leads
	/// to the call aiqe(7015, 136890, 32). An empty string is non-null, so it would be returned as
	/// it stands without reaching aiqe. Every accessor in this file has this same two-step shape.
	/// </summary>
	public static string BPx()
	{
		// The ?? operator reads aiqd[7015] once and evaluates its right side only when that read
		// gives null. When the slot already holds a string, aiqe is not called and its three
		// arguments are not used.
		return aiqd[7015] ?? aiqe(7015, 136890, 32);
	}

	/// <summary>
	/// Slot numbers rise by one per accessor in file order, from 7015 in BPx to 7265 in Brs, so
	/// this accessor uses 7016. Its second argument, 136922, equals BPx's second argument plus
	/// BPx's third: 136890 + 32. That sum rule holds between every neighbouring pair of calls in
	/// the file.
	/// </summary>
	public static string BPY()
	{
		return aiqd[7016] ?? aiqe(7016, 136922, 60);
	}

	public static string BPy()
	{
		// Trace of the sum rule: BPY passed 136922 and 60, and 136922 + 60 = 136982, which is the
		// second argument here. Adding this call's 22 gives 137004, which BPZ passes next.
		return aiqd[7017] ?? aiqe(7017, 136982, 22);
	}

	public static string BPZ()
	{
		return aiqd[7018] ?? aiqe(7018, 137004, 70);
	}

	/// <summary>
	/// In each accessor the literal used to index aiqd and the first argument passed to aiqe are
	/// the same number, here 7019. If the two were edited apart, the lookup would read one slot
	/// while the fallback was asked for another.
	/// </summary>
	public static string BPz()
	{
		return aiqd[7019] ?? aiqe(7019, 137074, 11);
	}

	public static string BpA()
	{
		// Slot 7020 minus the starting slot 7015 gives 5, and five accessors come before this one.
		// The same subtraction gives the position of any accessor in the file, counting from zero.
		return aiqd[7020] ?? aiqe(7020, 137085, 28);
	}

	public static string Bpa()
	{
		return aiqd[7021] ?? aiqe(7021, 137113, 37);
	}

	public static string BpB()
	{
		return aiqd[7022] ?? aiqe(7022, 137150, 53);
	}

	public static string Bpb()
	{
		return aiqd[7023] ?? aiqe(7023, 137203, 27);
	}

	public static string BpC()
	{
		return aiqd[7024] ?? aiqe(7024, 137230, 35);
	}

	public static string Bpc()
	{
		return aiqd[7025] ?? aiqe(7025, 137265, 59);
	}

	public static string BpD()
	{
		return aiqd[7026] ?? aiqe(7026, 137324, 14);
	}

	public static string Bpd()
	{
		return aiqd[7027] ?? aiqe(7027, 137338, 10);
	}

	public static string BpE()
	{
		// Small third arguments follow the same chain as large ones. 137348 + 5 = 137353 is the
		// second argument of Bpe, and Bpe's 137353 + 4 = 137357 is the second argument of BpF.
		return aiqd[7028] ?? aiqe(7028, 137348, 5);
	}

	public static string Bpe()
	{
		return aiqd[7029] ?? aiqe(7029, 137353, 4);
	}

	public static string BpF()
	{
		return aiqd[7030] ?? aiqe(7030, 137357, 10);
	}

	public static string Bpf()
	{
		return aiqd[7031] ?? aiqe(7031, 137367, 20);
	}

	public static string BpG()
	{
		return aiqd[7032] ?? aiqe(7032, 137387, 42);
	}

	public static string Bpg()
	{
		return aiqd[7033] ?? aiqe(7033, 137429, 5);
	}

	public static string BpH()
	{
		return aiqd[7034] ?? aiqe(7034, 137434, 10);
	}

	public static string Bph()
	{
		return aiqd[7035] ?? aiqe(7035, 137444, 23);
	}

	public static string BpI()
	{
		return aiqd[7036] ?? aiqe(7036, 137467, 18);
	}

	public static string Bpi()
	{
		return aiqd[7037] ?? aiqe(7037, 137485, 39);
	}

	public static string BpJ()
	{
		// The third argument here is 1, the smallest value in the file; BRV has the only other 1.
		// The chain still advances by exactly that amount: 137524 + 1 = 137525 for Bpj.
		return aiqd[7038] ?? aiqe(7038, 137524, 1);
	}

	public static string Bpj()
	{
		return aiqd[7039] ?? aiqe(7039, 137525, 26);
	}

	/// <summary>
	/// Changing one call's third argument would leave the second arguments of all later calls out
	/// of step with the sum rule. Each later second argument would then need the same shift to
	/// restore the chain.
	/// </summary>
	public static string BpK()
	{
		return aiqd[7040] ?? aiqe(7040, 137551, 6);
	}

	public static string Bpk()
	{
		return aiqd[7041] ?? aiqe(7041, 137557, 5);
	}

	public static string BpL()
	{
		return aiqd[7042] ?? aiqe(7042, 137562, 19);
	}

	public static string Bpl()
	{
		return aiqd[7043] ?? aiqe(7043, 137581, 23);
	}

	public static string BpM()
	{
		return aiqd[7044] ?? aiqe(7044, 137604, 5);
	}

	public static string Bpm()
	{
		return aiqd[7045] ?? aiqe(7045, 137609, 6);
	}

	public static string BpN()
	{
		return aiqd[7046] ?? aiqe(7046, 137615, 5);
	}

	public static string Bpn()
	{
		return aiqd[7047] ?? aiqe(7047, 137620, 20);
	}

	public static string BpO()
	{
		return aiqd[7048] ?? aiqe(7048, 137640, 38);
	}

	public static string Bpo()
	{
		return aiqd[7049] ?? aiqe(7049, 137678, 32);
	}

	/// <summary>
	/// This accessor is at position 35 because 7050 − 7015 = 35. Its 137710 follows from BpO's
	/// 137678 + 32, the previous call's second and third arguments.
	/// </summary>
	public static string BpP()
	{
		return aiqd[7050] ?? aiqe(7050, 137710, 18);
	}

	public static string Bpp()
	{
		return aiqd[7051] ?? aiqe(7051, 137728, 21);
	}

	public static string BpQ()
	{
		return aiqd[7052] ?? aiqe(7052, 137749, 4);
	}

	public static string Bpq()
	{
		return aiqd[7053] ?? aiqe(7053, 137753, 29);
	}

	public static string BpR()
	{
		return aiqd[7054] ?? aiqe(7054, 137782, 62);
	}

	public static string Bpr()
	{
		return aiqd[7055] ?? aiqe(7055, 137844, 33);
	}

	public static string BpS()
	{
		return aiqd[7056] ?? aiqe(7056, 137877, 20);
	}

	public static string Bps()
	{
		return aiqd[7057] ?? aiqe(7057, 137897, 55);
	}

	public static string BpT()
	{
		return aiqd[7058] ?? aiqe(7058, 137952, 30);
	}

	public static string Bpt()
	{
		return aiqd[7059] ?? aiqe(7059, 137982, 28);
	}

	public static string BpU()
	{
		return aiqd[7060] ?? aiqe(7060, 138010, 31);
	}

	public static string Bpu()
	{
		return aiqd[7061] ?? aiqe(7061, 138041, 26);
	}

	public static string BpV()
	{
		return aiqd[7062] ?? aiqe(7062, 138067, 41);
	}

	public static string Bpv()
	{
		return aiqd[7063] ?? aiqe(7063, 138108, 49);
	}

	public static string BpW()
	{
		return aiqd[7064] ?? aiqe(7064, 138157, 23);
	}

	public static string Bpw()
	{
		return aiqd[7065] ?? aiqe(7065, 138180, 36);
	}

	public static string BpX()
	{
		return aiqd[7066] ?? aiqe(7066, 138216, 25);
	}

	public static string Bpx()
	{
		return aiqd[7067] ?? aiqe(7067, 138241, 42);
	}

	public static string BpY()
	{
		return aiqd[7068] ?? aiqe(7068, 138283, 25);
	}

	public static string Bpy()
	{
		return aiqd[7069] ?? aiqe(7069, 138308, 34);
	}

	public static string BpZ()
	{
		return aiqd[7070] ?? aiqe(7070, 138342, 21);
	}

	public static string Bpz()
	{
		return aiqd[7071] ?? aiqe(7071, 138363, 37);
	}

	/// <summary>
	/// Slot 7072 passes 138400. That is 138363 + 37 from Bpz, so the sum rule carries on unchanged
	/// across the point where the accessor names move to a new leading pair.
	/// </summary>
	public static string BQA()
	{
		return aiqd[7072] ?? aiqe(7072, 138400, 20);
	}

	public static string BQa()
	{
		return aiqd[7073] ?? aiqe(7073, 138420, 55);
	}

	public static string BQB()
	{
		return aiqd[7074] ?? aiqe(7074, 138475, 5);
	}

	public static string BQb()
	{
		return aiqd[7075] ?? aiqe(7075, 138480, 5);
	}

	public static string BQC()
	{
		return aiqd[7076] ?? aiqe(7076, 138485, 9);
	}

	public static string BQc()
	{
		return aiqd[7077] ?? aiqe(7077, 138494, 18);
	}

	public static string BQD()
	{
		return aiqd[7078] ?? aiqe(7078, 138512, 6);
	}

	public static string BQd()
	{
		return aiqd[7079] ?? aiqe(7079, 138518, 8);
	}

	public static string BQE()
	{
		return aiqd[7080] ?? aiqe(7080, 138526, 49);
	}

	public static string BQe()
	{
		return aiqd[7081] ?? aiqe(7081, 138575, 17);
	}

	public static string BQF()
	{
		return aiqd[7082] ?? aiqe(7082, 138592, 19);
	}

	public static string BQf()
	{
		return aiqd[7083] ?? aiqe(7083, 138611, 22);
	}

	public static string BQG()
	{
		return aiqd[7084] ?? aiqe(7084, 138633, 19);
	}

	public static string BQg()
	{
		// Slot 7085 passes 138652 with a third argument of 64. The next accessor, BQH, therefore
		// starts its second argument at 138652 + 64 = 138716.
		return aiqd[7085] ?? aiqe(7085, 138652, 64);
	}

	public static string BQH()
	{
		return aiqd[7086] ?? aiqe(7086, 138716, 7);
	}

	public static string BQh()
	{
		return aiqd[7087] ?? aiqe(7087, 138723, 16);
	}

	public static string BQI()
	{
		return aiqd[7088] ?? aiqe(7088, 138739, 29);
	}

	public static string BQi()
	{
		return aiqd[7089] ?? aiqe(7089, 138768, 34);
	}

	public static string BQJ()
	{
		return aiqd[7090] ?? aiqe(7090, 138802, 46);
	}

	public static string BQj()
	{
		return aiqd[7091] ?? aiqe(7091, 138848, 16);
	}

	public static string BQK()
	{
		return aiqd[7092] ?? aiqe(7092, 138864, 26);
	}

	public static string BQk()
	{
		return aiqd[7093] ?? aiqe(7093, 138890, 18);
	}

	public static string BQL()
	{
		return aiqd[7094] ?? aiqe(7094, 138908, 36);
	}

	public static string BQl()
	{
		return aiqd[7095] ?? aiqe(7095, 138944, 28);
	}

	public static string BQM()
	{
		return aiqd[7096] ?? aiqe(7096, 138972, 51);
	}

	public static string BQm()
	{
		return aiqd[7097] ?? aiqe(7097, 139023, 27);
	}

	public static string BQN()
	{
		return aiqd[7098] ?? aiqe(7098, 139050, 24);
	}

	public static string BQn()
	{
		return aiqd[7099] ?? aiqe(7099, 139074, 63);
	}

	public static string BQO()
	{
		// The third argument 147 is the largest so far in the file. It moves the chain from 139137
		// to 139284, the second argument BQo passes.
		return aiqd[7100] ?? aiqe(7100, 139137, 147);
	}

	public static string BQo()
	{
		return aiqd[7101] ?? aiqe(7101, 139284, 62);
	}

	public static string BQP()
	{
		return aiqd[7102] ?? aiqe(7102, 139346, 28);
	}

	public static string BQp()
	{
		return aiqd[7103] ?? aiqe(7103, 139374, 37);
	}

	public static string BQQ()
	{
		return aiqd[7104] ?? aiqe(7104, 139411, 22);
	}

	public static string BQq()
	{
		// Slot 7105 passes a third argument of 123: 139433 + 123 = 139556, the value BQR uses.
		// Long and short entries sit in the same sequence with no gaps between them.
		return aiqd[7105] ?? aiqe(7105, 139433, 123);
	}

	public static string BQR()
	{
		return aiqd[7106] ?? aiqe(7106, 139556, 20);
	}

	public static string BQr()
	{
		// The third argument here is 114, so 139576 + 114 = 139690 is BQS's second argument. Three
		// of the larger third arguments (147, 123, 114) fall within six consecutive slots, 7100 to
		// 7105.
		return aiqd[7107] ?? aiqe(7107, 139576, 114);
	}

	public static string BQS()
	{
		return aiqd[7108] ?? aiqe(7108, 139690, 64);
	}

	public static string BQs()
	{
		return aiqd[7109] ?? aiqe(7109, 139754, 19);
	}

	public static string BQT()
	{
		return aiqd[7110] ?? aiqe(7110, 139773, 27);
	}

	public static string BQt()
	{
		return aiqd[7111] ?? aiqe(7111, 139800, 4);
	}

	public static string BQU()
	{
		return aiqd[7112] ?? aiqe(7112, 139804, 60);
	}

	public static string BQu()
	{
		return aiqd[7113] ?? aiqe(7113, 139864, 47);
	}

	public static string BQV()
	{
		return aiqd[7114] ?? aiqe(7114, 139911, 36);
	}

	public static string BQv()
	{
		return aiqd[7115] ?? aiqe(7115, 139947, 87);
	}

	public static string BQW()
	{
		return aiqd[7116] ?? aiqe(7116, 140034, 89);
	}

	public static string BQw()
	{
		return aiqd[7117] ?? aiqe(7117, 140123, 47);
	}

	public static string BQX()
	{
		return aiqd[7118] ?? aiqe(7118, 140170, 58);
	}

	public static string BQx()
	{
		return aiqd[7119] ?? aiqe(7119, 140228, 34);
	}

	public static string BQY()
	{
		return aiqd[7120] ?? aiqe(7120, 140262, 76);
	}

	public static string BQy()
	{
		return aiqd[7121] ?? aiqe(7121, 140338, 44);
	}

	public static string BQZ()
	{
		return aiqd[7122] ?? aiqe(7122, 140382, 39);
	}

	public static string BQz()
	{
		return aiqd[7123] ?? aiqe(7123, 140421, 24);
	}

	/// <summary>
	/// Slot 7124 sits at position 109, since 7124 − 7015 = 109. Its second argument 140445 comes
	/// from BQz's 140421 + 24.
	/// </summary>
	public static string BqA()
	{
		return aiqd[7124] ?? aiqe(7124, 140445, 31);
	}

	public static string Bqa()
	{
		return aiqd[7125] ?? aiqe(7125, 140476, 27);
	}

	public static string BqB()
	{
		return aiqd[7126] ?? aiqe(7126, 140503, 91);
	}

	public static string Bqb()
	{
		return aiqd[7127] ?? aiqe(7127, 140594, 35);
	}

	public static string BqC()
	{
		return aiqd[7128] ?? aiqe(7128, 140629, 12);
	}

	public static string Bqc()
	{
		return aiqd[7129] ?? aiqe(7129, 140641, 26);
	}

	public static string BqD()
	{
		return aiqd[7130] ?? aiqe(7130, 140667, 31);
	}

	public static string Bqd()
	{
		return aiqd[7131] ?? aiqe(7131, 140698, 85);
	}

	public static string BqE()
	{
		return aiqd[7132] ?? aiqe(7132, 140783, 43);
	}

	public static string Bqe()
	{
		// Slot 7133 passes a third argument of only 2, so BqF's second argument is 140826 + 2 =
		// 140828.
		return aiqd[7133] ?? aiqe(7133, 140826, 2);
	}

	public static string BqF()
	{
		return aiqd[7134] ?? aiqe(7134, 140828, 8);
	}

	public static string Bqf()
	{
		return aiqd[7135] ?? aiqe(7135, 140836, 23);
	}

	public static string BqG()
	{
		return aiqd[7136] ?? aiqe(7136, 140859, 3);
	}

	public static string Bqg()
	{
		return aiqd[7137] ?? aiqe(7137, 140862, 25);
	}

	public static string BqH()
	{
		return aiqd[7138] ?? aiqe(7138, 140887, 16);
	}

	public static string Bqh()
	{
		return aiqd[7139] ?? aiqe(7139, 140903, 7);
	}

	public static string BqI()
	{
		return aiqd[7140] ?? aiqe(7140, 140910, 12);
	}

	public static string Bqi()
	{
		return aiqd[7141] ?? aiqe(7141, 140922, 16);
	}

	public static string BqJ()
	{
		return aiqd[7142] ?? aiqe(7142, 140938, 25);
	}

	public static string Bqj()
	{
		return aiqd[7143] ?? aiqe(7143, 140963, 16);
	}

	public static string BqK()
	{
		return aiqd[7144] ?? aiqe(7144, 140979, 6);
	}

	public static string Bqk()
	{
		return aiqd[7145] ?? aiqe(7145, 140985, 20);
	}

	public static string BqL()
	{
		return aiqd[7146] ?? aiqe(7146, 141005, 20);
	}

	public static string Bql()
	{
		return aiqd[7147] ?? aiqe(7147, 141025, 17);
	}

	public static string BqM()
	{
		return aiqd[7148] ?? aiqe(7148, 141042, 24);
	}

	public static string Bqm()
	{
		return aiqd[7149] ?? aiqe(7149, 141066, 12);
	}

	public static string BqN()
	{
		return aiqd[7150] ?? aiqe(7150, 141078, 28);
	}

	public static string Bqn()
	{
		return aiqd[7151] ?? aiqe(7151, 141106, 22);
	}

	public static string BqO()
	{
		return aiqd[7152] ?? aiqe(7152, 141128, 31);
	}

	public static string Bqo()
	{
		return aiqd[7153] ?? aiqe(7153, 141159, 10);
	}

	public static string BqP()
	{
		return aiqd[7154] ?? aiqe(7154, 141169, 11);
	}

	public static string Bqp()
	{
		return aiqd[7155] ?? aiqe(7155, 141180, 52);
	}

	public static string BqQ()
	{
		return aiqd[7156] ?? aiqe(7156, 141232, 25);
	}

	public static string Bqq()
	{
		// The third argument 179 is the largest in the whole file. The chain jumps from 141257 to
		// 141436, the second argument BqR passes.
		return aiqd[7157] ?? aiqe(7157, 141257, 179);
	}

	public static string BqR()
	{
		return aiqd[7158] ?? aiqe(7158, 141436, 27);
	}

	public static string Bqr()
	{
		return aiqd[7159] ?? aiqe(7159, 141463, 45);
	}

	public static string BqS()
	{
		return aiqd[7160] ?? aiqe(7160, 141508, 39);
	}

	public static string Bqs()
	{
		return aiqd[7161] ?? aiqe(7161, 141547, 9);
	}

	public static string BqT()
	{
		return aiqd[7162] ?? aiqe(7162, 141556, 7);
	}

	public static string Bqt()
	{
		return aiqd[7163] ?? aiqe(7163, 141563, 37);
	}

	public static string BqU()
	{
		return aiqd[7164] ?? aiqe(7164, 141600, 24);
	}

	public static string Bqu()
	{
		return aiqd[7165] ?? aiqe(7165, 141624, 32);
	}

	public static string BqV()
	{
		return aiqd[7166] ?? aiqe(7166, 141656, 11);
	}

	public static string Bqv()
	{
		return aiqd[7167] ?? aiqe(7167, 141667, 32);
	}

	public static string BqW()
	{
		return aiqd[7168] ?? aiqe(7168, 141699, 47);
	}

	public static string Bqw()
	{
		return aiqd[7169] ?? aiqe(7169, 141746, 24);
	}

	public static string BqX()
	{
		return aiqd[7170] ?? aiqe(7170, 141770, 42);
	}

	public static string Bqx()
	{
		return aiqd[7171] ?? aiqe(7171, 141812, 17);
	}

	public static string BqY()
	{
		return aiqd[7172] ?? aiqe(7172, 141829, 7);
	}

	public static string Bqy()
	{
		return aiqd[7173] ?? aiqe(7173, 141836, 21);
	}

	public static string BqZ()
	{
		return aiqd[7174] ?? aiqe(7174, 141857, 22);
	}

	public static string Bqz()
	{
		return aiqd[7175] ?? aiqe(7175, 141879, 34);
	}

	/// <summary>
	/// Slot 7176 is at position 161, since 7176 − 7015 = 161. Its 141913 follows from Bqz's 141879
	/// + 34.
	/// </summary>
	public static string BRA()
	{
		return aiqd[7176] ?? aiqe(7176, 141913, 26);
	}

	public static string BRa()
	{
		return aiqd[7177] ?? aiqe(7177, 141939, 31);
	}

	public static string BRB()
	{
		return aiqd[7178] ?? aiqe(7178, 141970, 26);
	}

	public static string BRb()
	{
		return aiqd[7179] ?? aiqe(7179, 141996, 11);
	}

	public static string BRC()
	{
		return aiqd[7180] ?? aiqe(7180, 142007, 15);
	}

	public static string BRc()
	{
		return aiqd[7181] ?? aiqe(7181, 142022, 29);
	}

	public static string BRD()
	{
		return aiqd[7182] ?? aiqe(7182, 142051, 33);
	}

	public static string BRd()
	{
		return aiqd[7183] ?? aiqe(7183, 142084, 6);
	}

	public static string BRE()
	{
		return aiqd[7184] ?? aiqe(7184, 142090, 45);
	}

	public static string BRe()
	{
		return aiqd[7185] ?? aiqe(7185, 142135, 44);
	}

	public static string BRF()
	{
		return aiqd[7186] ?? aiqe(7186, 142179, 24);
	}

	public static string BRf()
	{
		return aiqd[7187] ?? aiqe(7187, 142203, 26);
	}

	public static string BRG()
	{
		return aiqd[7188] ?? aiqe(7188, 142229, 31);
	}

	public static string BRg()
	{
		return aiqd[7189] ?? aiqe(7189, 142260, 34);
	}

	public static string BRH()
	{
		return aiqd[7190] ?? aiqe(7190, 142294, 39);
	}

	public static string BRh()
	{
		return aiqd[7191] ?? aiqe(7191, 142333, 35);
	}

	public static string BRI()
	{
		return aiqd[7192] ?? aiqe(7192, 142368, 21);
	}

	public static string BRi()
	{
		return aiqd[7193] ?? aiqe(7193, 142389, 24);
	}

	public static string BRJ()
	{
		return aiqd[7194] ?? aiqe(7194, 142413, 24);
	}

	public static string BRj()
	{
		return aiqd[7195] ?? aiqe(7195, 142437, 44);
	}

	public static string BRK()
	{
		return aiqd[7196] ?? aiqe(7196, 142481, 34);
	}

	public static string BRk()
	{
		return aiqd[7197] ?? aiqe(7197, 142515, 10);
	}

	public static string BRL()
	{
		// A third argument of 3 gives 142525 + 3 = 142528 for BRl.
		return aiqd[7198] ?? aiqe(7198, 142525, 3);
	}

	public static string BRl()
	{
		return aiqd[7199] ?? aiqe(7199, 142528, 22);
	}

	public static string BRM()
	{
		return aiqd[7200] ?? aiqe(7200, 142550, 27);
	}

	public static string BRm()
	{
		return aiqd[7201] ?? aiqe(7201, 142577, 24);
	}

	public static string BRN()
	{
		return aiqd[7202] ?? aiqe(7202, 142601, 7);
	}

	public static string BRn()
	{
		return aiqd[7203] ?? aiqe(7203, 142608, 28);
	}

	public static string BRO()
	{
		return aiqd[7204] ?? aiqe(7204, 142636, 21);
	}

	public static string BRo()
	{
		return aiqd[7205] ?? aiqe(7205, 142657, 10);
	}

	public static string BRP()
	{
		return aiqd[7206] ?? aiqe(7206, 142667, 24);
	}

	public static string BRp()
	{
		return aiqd[7207] ?? aiqe(7207, 142691, 28);
	}

	public static string BRQ()
	{
		return aiqd[7208] ?? aiqe(7208, 142719, 19);
	}

	public static string BRq()
	{
		return aiqd[7209] ?? aiqe(7209, 142738, 25);
	}

	public static string BRR()
	{
		return aiqd[7210] ?? aiqe(7210, 142763, 25);
	}

	public static string BRr()
	{
		return aiqd[7211] ?? aiqe(7211, 142788, 25);
	}

	public static string BRS()
	{
		return aiqd[7212] ?? aiqe(7212, 142813, 23);
	}

	public static string BRs()
	{
		return aiqd[7213] ?? aiqe(7213, 142836, 21);
	}

	public static string BRT()
	{
		return aiqd[7214] ?? aiqe(7214, 142857, 23);
	}

	public static string BRt()
	{
		return aiqd[7215] ?? aiqe(7215, 142880, 9);
	}

	public static string BRU()
	{
		return aiqd[7216] ?? aiqe(7216, 142889, 33);
	}

	public static string BRu()
	{
		// Slot 7217 passes a third argument of 2 and slot 7218 in BRV passes 1. The chain steps
		// 142922 → 142924 → 142925, so BRv begins at 142925.
		return aiqd[7217] ?? aiqe(7217, 142922, 2);
	}

	public static string BRV()
	{
		return aiqd[7218] ?? aiqe(7218, 142924, 1);
	}

	public static string BRv()
	{
		return aiqd[7219] ?? aiqe(7219, 142925, 9);
	}

	public static string BRW()
	{
		return aiqd[7220] ?? aiqe(7220, 142934, 22);
	}

	public static string BRw()
	{
		return aiqd[7221] ?? aiqe(7221, 142956, 21);
	}

	public static string BRX()
	{
		return aiqd[7222] ?? aiqe(7222, 142977, 8);
	}

	public static string BRx()
	{
		return aiqd[7223] ?? aiqe(7223, 142985, 14);
	}

	public static string BRY()
	{
		return aiqd[7224] ?? aiqe(7224, 142999, 28);
	}

	public static string BRy()
	{
		return aiqd[7225] ?? aiqe(7225, 143027, 27);
	}

	public static string BRZ()
	{
		return aiqd[7226] ?? aiqe(7226, 143054, 16);
	}

	public static string BRz()
	{
		return aiqd[7227] ?? aiqe(7227, 143070, 22);
	}

	public static string BrA()
	{
		return aiqd[7228] ?? aiqe(7228, 143092, 55);
	}

	public static string Bra()
	{
		return aiqd[7229] ?? aiqe(7229, 143147, 29);
	}

	public static string BrB()
	{
		return aiqd[7230] ?? aiqe(7230, 143176, 29);
	}

	public static string Brb()
	{
		// Brb and BrC both pass 11 as their third argument, giving 143205 + 11 = 143216 and 143216
		// + 11 = 143227. Equal third arguments in neighbours still produce distinct second
		// arguments because the sum rule keeps moving forward.
		return aiqd[7231] ?? aiqe(7231, 143205, 11);
	}

	public static string BrC()
	{
		return aiqd[7232] ?? aiqe(7232, 143216, 11);
	}

	public static string Brc()
	{
		return aiqd[7233] ?? aiqe(7233, 143227, 12);
	}

	public static string BrD()
	{
		return aiqd[7234] ?? aiqe(7234, 143239, 6);
	}

	public static string Brd()
	{
		return aiqd[7235] ?? aiqe(7235, 143245, 14);
	}

	public static string BrE()
	{
		return aiqd[7236] ?? aiqe(7236, 143259, 15);
	}

	public static string Bre()
	{
		return aiqd[7237] ?? aiqe(7237, 143274, 50);
	}

	public static string BrF()
	{
		return aiqd[7238] ?? aiqe(7238, 143324, 38);
	}

	public static string Brf()
	{
		return aiqd[7239] ?? aiqe(7239, 143362, 24);
	}

	public static string BrG()
	{
		return aiqd[7240] ?? aiqe(7240, 143386, 20);
	}

	public static string Brg()
	{
		return aiqd[7241] ?? aiqe(7241, 143406, 19);
	}

	public static string BrH()
	{
		return aiqd[7242] ?? aiqe(7242, 143425, 61);
	}

	public static string Brh()
	{
		return aiqd[7243] ?? aiqe(7243, 143486, 34);
	}

	public static string BrI()
	{
		return aiqd[7244] ?? aiqe(7244, 143520, 59);
	}

	public static string Bri()
	{
		return aiqd[7245] ?? aiqe(7245, 143579, 78);
	}

	public static string BrJ()
	{
		return aiqd[7246] ?? aiqe(7246, 143657, 30);
	}

	public static string Brj()
	{
		return aiqd[7247] ?? aiqe(7247, 143687, 4);
	}

	public static string BrK()
	{
		// The third argument 150 is second only to Bqq's 179. 143691 + 150 = 143841, the second
		// argument of Brk.
		return aiqd[7248] ?? aiqe(7248, 143691, 150);
	}

	public static string Brk()
	{
		return aiqd[7249] ?? aiqe(7249, 143841, 25);
	}

	public static string BrL()
	{
		return aiqd[7250] ?? aiqe(7250, 143866, 8);
	}

	public static string Brl()
	{
		return aiqd[7251] ?? aiqe(7251, 143874, 56);
	}

	public static string BrM()
	{
		return aiqd[7252] ?? aiqe(7252, 143930, 64);
	}

	public static string Brm()
	{
		// Slot 7253 passes a third argument of 4, so BrN's second argument is 143994 + 4 = 143998.
		return aiqd[7253] ?? aiqe(7253, 143994, 4);
	}

	public static string BrN()
	{
		return aiqd[7254] ?? aiqe(7254, 143998, 48);
	}

	public static string Brn()
	{
		return aiqd[7255] ?? aiqe(7255, 144046, 8);
	}

	public static string BrO()
	{
		return aiqd[7256] ?? aiqe(7256, 144054, 7);
	}

	public static string Bro()
	{
		return aiqd[7257] ?? aiqe(7257, 144061, 34);
	}

	public static string BrP()
	{
		return aiqd[7258] ?? aiqe(7258, 144095, 28);
	}

	public static string Brp()
	{
		return aiqd[7259] ?? aiqe(7259, 144123, 31);
	}

	public static string BrQ()
	{
		return aiqd[7260] ?? aiqe(7260, 144154, 9);
	}

	/// <summary>
	/// Slot 7261 is at position 246, since 7261 − 7015 = 246. It passes 144163, which is BrQ's
	/// 144154 + 9.
	/// </summary>
	public static string Brq()
	{
		return aiqd[7261] ?? aiqe(7261, 144163, 28);
	}

	public static string BrR()
	{
		return aiqd[7262] ?? aiqe(7262, 144191, 39);
	}

	public static string Brr()
	{
		return aiqd[7263] ?? aiqe(7263, 144230, 29);
	}

	public static string BrS()
	{
		return aiqd[7264] ?? aiqe(7264, 144259, 25);
	}

	/// <summary>
	/// Slot 7265 is the last slot, giving 7265 − 7015 + 1 = 251 accessors in all. Its call ends the
	/// chain at 144284 + 33 = 144317, which is 7427 above the first call's 136890. An accessor
	/// appended after this one would continue the pattern with slot 7266 and second argument
	/// 144317.
	/// </summary>
	public static string Brs()
	{
		return aiqd[7265] ?? aiqe(7265, 144284, 33);
	}
}

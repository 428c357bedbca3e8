/*
 * Keeps two static lookup tables, one per font size, and returns the entry for a requested
 * character. Each entry pairs a character with a height-in-bytes value and a byte array. Both
 * tables are built once by static field initializers, which read the height fields declared above
 * them, so those fields must stay ahead of the tables. GetCharacterDescriptor takes a character
 * and a FONT_SIZE, picks one table and scans it from the start. The caller gets either the
 * matching descriptor or null, and must handle null for any character that table lacks.
 */
namespace caltatra.UwpDevTools.HostControl.Visualization.Display.Parameters.Fonts
{
    /// <summary>
    /// The class is static and internal, so there is a single copy of each table for the whole
    /// process, visible only inside this assembly. Nothing in it is built lazily: the static
    /// initializers create every descriptor and byte array for both sizes before the first member
    /// is used. After that, lookups only read the tables.
    /// </summary>
    internal static class DisplayFontTable
    {
		/// <summary>
		/// This value is passed as the height argument to every entry of SMALLFontTable. Static
		/// field initializers run in textual order, so it must stay declared above the tables. If
		/// it were moved below them, each SMALL descriptor would be built while this field still
		/// held its default of 0. The field is neither const nor readonly, so code in the assembly
		/// can assign it later. Such an assignment changes only what later readers of this field
		/// see. The value handed to each descriptor constructor was read once, at initialization.
		/// </summary>
		internal static uint SMALLFontHeightPxBytes = 1;
        /// <summary>
        /// This value is passed as the height argument to every entry of BIGFontTable. It is 2,
        /// twice the small value. The same ordering rule applies as for the small height: it must
        /// be initialized before BIGFontTable, which is declared right after these fields.
        /// Reassigning it at run time does not reach the descriptors already built. Each one
        /// received the value the field held when the table was created.
        /// </summary>
        internal static uint BIGFontHeightPxBytes = 2;
        /// <summary>
        /// This is set to 1 and, like the two height fields, is neither const nor readonly. Any
        /// code in the assembly can therefore change it at run time, and each reader sees whatever
        /// value it holds at that moment.
        /// </summary>
        internal static uint FontCharSpacing = 1;
		/// <summary>
		/// The larger table has 99 entries, each built with BIGFontHeightPxBytes. It covers the
		/// space through the tilde, except '^', then adds '°', '®', '©', 'µ' and 'ß'. The byte
		/// arrays differ in length from entry to entry, so code reading them cannot assume a fixed
		/// size. Lookup matches by character and returns the first hit, so entry order affects only
		/// how many comparisons a search takes. If a character were listed twice, only the earlier
		/// entry could ever be returned. The readonly modifier fixes the array reference, not its
		/// elements.
		/// </summary>
		private static readonly FontCharacterDescriptor[] BIGFontTable = new[]
		{
			new FontCharacterDescriptor(' ', BIGFontHeightPxBytes, new byte[] {0,0,0,0,0,0,0,0}),
			new FontCharacterDescriptor('!', BIGFontHeightPxBytes, new byte[] {0,0,254,5,0,0}),
			new FontCharacterDescriptor('\"', BIGFontHeightPxBytes, new byte[] {30,0,30,0,0,0}),
			new FontCharacterDescriptor('#', BIGFontHeightPxBytes, new byte[] {128,144,240,158,240,158,16,0,7,0,7,0,0,0}),
			new FontCharacterDescriptor('$', BIGFontHeightPxBytes, new byte[] {56,68,254,68,152,2,4,15,4,3}),
			new FontCharacterDescriptor('%', BIGFontHeightPxBytes, new byte[] {12,18,18,140,64,32,16,136,132,0,0,2,1,0,0,0,3,4,4,3}),
			new FontCharacterDescriptor('&', BIGFontHeightPxBytes, new byte[] {128,92,34,98,156,0,0,3,4,4,4,5,2,5}),
			new FontCharacterDescriptor('\'', BIGFontHeightPxBytes, new byte[] {0,0,30,0,0}),
			new FontCharacterDescriptor('(', BIGFontHeightPxBytes, new byte[] {240,12,2,7,24,32}),
			new FontCharacterDescriptor(')', BIGFontHeightPxBytes, new byte[] {2,12,240,32,24,7}),
			new FontCharacterDescriptor('*', BIGFontHeightPxBytes, new byte[] {20,24,14,24,20,0,0,0,0,0}),
			new FontCharacterDescriptor('+', BIGFontHeightPxBytes, new byte[] {64,64,240,64,64,0,0,1,0,0}),
			new FontCharacterDescriptor(',', BIGFontHeightPxBytes, new byte[] {0,0,8,4}),
			new FontCharacterDescriptor('-', BIGFontHeightPxBytes, new byte[] {64,64,64,64,0,0,0,0}),
			new FontCharacterDescriptor('.', BIGFontHeightPxBytes, new byte[] {0,4,0}),
			new FontCharacterDescriptor('/', BIGFontHeightPxBytes, new byte[] {0,128,112,14,28,3,0,0}),
			new FontCharacterDescriptor('0', BIGFontHeightPxBytes, new byte[] {252,2,2,2,252,3,4,4,4,3}),
			new FontCharacterDescriptor('1', BIGFontHeightPxBytes, new byte[] {4,4,254,0,0,7}),
			new FontCharacterDescriptor('2', BIGFontHeightPxBytes, new byte[] {12,130,66,34,28,7,4,4,4,4}),
			new FontCharacterDescriptor('3', BIGFontHeightPxBytes, new byte[] {4,2,34,34,220,2,4,4,4,3}),
			new FontCharacterDescriptor('4', BIGFontHeightPxBytes, new byte[] {192,160,152,132,254,0,0,0,0,7}),
			new FontCharacterDescriptor('5', BIGFontHeightPxBytes, new byte[] {126,34,34,34,194,2,4,4,4,3}),
			new FontCharacterDescriptor('6', BIGFontHeightPxBytes, new byte[] {252,66,34,34,196,3,4,4,4,3}),
			new FontCharacterDescriptor('7', BIGFontHeightPxBytes, new byte[] {2,2,194,50,14,0,7,0,0,0}),
			new FontCharacterDescriptor('8', BIGFontHeightPxBytes, new byte[] {220,34,34,34,220,3,4,4,4,3}),
			new FontCharacterDescriptor('9', BIGFontHeightPxBytes, new byte[] {60,66,66,34,252,2,4,4,4,3}),
			new FontCharacterDescriptor(':', BIGFontHeightPxBytes, new byte[] {16,4}),
			new FontCharacterDescriptor(';', BIGFontHeightPxBytes, new byte[] {0,16,8,4}),
			new FontCharacterDescriptor('<', BIGFontHeightPxBytes, new byte[] {64,224,176,24,8,0,0,1,3,2}),
			new FontCharacterDescriptor('=', BIGFontHeightPxBytes, new byte[] {160,160,160,160,160,0,0,0,0,0,0}),
			new FontCharacterDescriptor('>', BIGFontHeightPxBytes, new byte[] {8,24,176,224,64,2,3,1,0,0}),
			new FontCharacterDescriptor('?', BIGFontHeightPxBytes, new byte[] {12,2,194,34,28,0,0,5,0,0}),
			new FontCharacterDescriptor('@', BIGFontHeightPxBytes, new byte[] {240,12,2,2,225,17,17,145,114,2,12,240,0,3,4,4,8,9,9,8,9,5,5,0}),
			new FontCharacterDescriptor('A', BIGFontHeightPxBytes, new byte[] {0,128,224,152,134,152,224,128,0,6,1,0,0,0,0,0,1,6}),
			new FontCharacterDescriptor('B', BIGFontHeightPxBytes, new byte[] {254,34,34,34,34,34,220,7,4,4,4,4,4,3}),
			new FontCharacterDescriptor('C', BIGFontHeightPxBytes, new byte[] {248,4,2,2,2,2,4,8,1,2,4,4,4,4,2,1}),
			new FontCharacterDescriptor('D', BIGFontHeightPxBytes, new byte[] {254,2,2,2,2,2,4,248,7,4,4,4,4,4,2,1}),
			new FontCharacterDescriptor('E', BIGFontHeightPxBytes, new byte[] {254,34,34,34,34,34,2,7,4,4,4,4,4,4}),
			new FontCharacterDescriptor('F', BIGFontHeightPxBytes, new byte[] {254,34,34,34,34,34,2,7,0,0,0,0,0,0}),
			new FontCharacterDescriptor('G', BIGFontHeightPxBytes, new byte[] {248,4,2,2,2,66,68,200,1,2,4,4,4,4,2,7}),
			new FontCharacterDescriptor('H', BIGFontHeightPxBytes, new byte[] {254,32,32,32,32,32,32,254,7,0,0,0,0,0,0,7}),
			new FontCharacterDescriptor('I', BIGFontHeightPxBytes, new byte[] {254,7}),
			new FontCharacterDescriptor('J', BIGFontHeightPxBytes, new byte[] {0,0,0,0,254,3,4,4,4,3}),
			new FontCharacterDescriptor('K', BIGFontHeightPxBytes, new byte[] {254,32,80,136,4,2,0,7,0,0,0,1,2,4}),
			new FontCharacterDescriptor('L', BIGFontHeightPxBytes, new byte[] {254,0,0,0,0,0,7,4,4,4,4,4}),
			new FontCharacterDescriptor('M', BIGFontHeightPxBytes, new byte[] {254,24,96,128,0,128,96,24,254,7,0,0,1,6,1,0,0,7}),
			new FontCharacterDescriptor('N', BIGFontHeightPxBytes, new byte[] {254,4,24,32,64,128,0,254,7,0,0,0,0,1,2,7}),
			new FontCharacterDescriptor('O', BIGFontHeightPxBytes, new byte[] {248,4,2,2,2,2,4,248,1,2,4,4,4,4,2,1}),
			new FontCharacterDescriptor('P', BIGFontHeightPxBytes, new byte[] {254,66,66,66,66,66,36,24,7,0,0,0,0,0,0,0}),
			new FontCharacterDescriptor('Q', BIGFontHeightPxBytes, new byte[] {248,4,2,2,2,2,4,248,1,2,4,4,4,5,2,5}),
			new FontCharacterDescriptor('R', BIGFontHeightPxBytes, new byte[] {254,66,66,66,66,66,100,152,0,7,0,0,0,0,0,0,3,4}),
			new FontCharacterDescriptor('S', BIGFontHeightPxBytes, new byte[] {28,34,34,34,66,66,140,3,4,4,4,4,4,3}),
			new FontCharacterDescriptor('T', BIGFontHeightPxBytes, new byte[] {2,2,2,2,254,2,2,2,2,0,0,0,0,7,0,0,0,0}),
			new FontCharacterDescriptor('U', BIGFontHeightPxBytes, new byte[] {254,0,0,0,0,0,0,254,1,2,4,4,4,4,2,1}),
			new FontCharacterDescriptor('V', BIGFontHeightPxBytes, new byte[] {6,24,96,128,0,128,96,24,6,0,0,0,1,6,1,0,0,0}),
			new FontCharacterDescriptor('W', BIGFontHeightPxBytes, new byte[] {14,48,192,0,192,48,14,48,192,0,192,48,14,0,0,1,6,1,0,0,0,1,6,1,0,0}),
			new FontCharacterDescriptor('X', BIGFontHeightPxBytes, new byte[] {6,8,144,96,96,144,8,6,6,1,0,0,0,0,1,6}),
			new FontCharacterDescriptor('Y', BIGFontHeightPxBytes, new byte[] {6,8,16,32,192,32,16,8,6,0,0,0,0,7,0,0,0,0}),
			new FontCharacterDescriptor('Z', BIGFontHeightPxBytes, new byte[] {2,130,66,34,26,6,6,5,4,4,4,4}),
			new FontCharacterDescriptor('[', BIGFontHeightPxBytes, new byte[] {254,2,2,63,32,32}),
			new FontCharacterDescriptor('\\', BIGFontHeightPxBytes, new byte[] {14,112,128,0,0,0,3,28}),
			new FontCharacterDescriptor(']', BIGFontHeightPxBytes, new byte[] {2,2,254,32,32,63}),
			new FontCharacterDescriptor('_', BIGFontHeightPxBytes, new byte[] {0,0,0,0,0,0,0,16,16,16,16,16,16,16}),
			new FontCharacterDescriptor('`', BIGFontHeightPxBytes, new byte[] {2,4,0,0}),
			new FontCharacterDescriptor('a', BIGFontHeightPxBytes, new byte[] {160,80,80,80,80,224,0,3,4,4,4,4,3,4}),
			new FontCharacterDescriptor('b', BIGFontHeightPxBytes, new byte[] {254,32,16,16,16,224,7,2,4,4,4,3}),
			new FontCharacterDescriptor('c', BIGFontHeightPxBytes, new byte[] {224,16,16,16,16,32,3,4,4,4,4,2}),
			new FontCharacterDescriptor('d', BIGFontHeightPxBytes, new byte[] {224,16,16,16,32,254,3,4,4,4,2,7}),
			new FontCharacterDescriptor('e', BIGFontHeightPxBytes, new byte[] {224,144,144,144,144,224,3,4,4,4,4,2}),
			new FontCharacterDescriptor('f', BIGFontHeightPxBytes, new byte[] {16,252,18,0,7,0}),
			new FontCharacterDescriptor('g', BIGFontHeightPxBytes, new byte[] {224,16,16,16,32,240,3,36,36,36,34,31}),
			new FontCharacterDescriptor('h', BIGFontHeightPxBytes, new byte[] {254,32,16,16,224,7,0,0,0,7}),
			new FontCharacterDescriptor('i', BIGFontHeightPxBytes, new byte[] {242,7}),
			new FontCharacterDescriptor('j', BIGFontHeightPxBytes, new byte[] {0,242,32,31}),
			new FontCharacterDescriptor('k', BIGFontHeightPxBytes, new byte[] {254,128,192,32,16,0,7,0,0,1,2,4}),
			new FontCharacterDescriptor('l', BIGFontHeightPxBytes, new byte[] {254,7}),
			new FontCharacterDescriptor('m', BIGFontHeightPxBytes, new byte[] {240,32,16,16,224,32,16,16,224,7,0,0,0,7,0,0,0,7}),
			new FontCharacterDescriptor('n', BIGFontHeightPxBytes, new byte[] {240,32,16,16,224,7,0,0,0,7}),
			new FontCharacterDescriptor('o', BIGFontHeightPxBytes, new byte[] {224,16,16,16,16,224,3,4,4,4,4,3}),
			new FontCharacterDescriptor('p', BIGFontHeightPxBytes, new byte[] {240,32,16,16,16,224,63,2,4,4,4,3}),
			new FontCharacterDescriptor('q', BIGFontHeightPxBytes, new byte[] {224,16,16,16,32,240,3,4,4,4,2,63}),
			new FontCharacterDescriptor('r', BIGFontHeightPxBytes, new byte[] {240,32,16,7,0,0}),
			new FontCharacterDescriptor('s', BIGFontHeightPxBytes, new byte[] {96,144,144,144,32,2,4,4,4,3}),
			new FontCharacterDescriptor('t', BIGFontHeightPxBytes, new byte[] {16,252,16,0,3,4}),
			new FontCharacterDescriptor('u', BIGFontHeightPxBytes, new byte[] {240,0,0,0,240,3,4,4,2,7}),
			new FontCharacterDescriptor('v', BIGFontHeightPxBytes, new byte[] {48,192,0,0,0,192,48,0,0,3,4,3,0,0}),
			new FontCharacterDescriptor('w', BIGFontHeightPxBytes, new byte[] {48,192,0,192,48,192,0,192,48,0,1,6,1,0,1,6,1,0}),
			new FontCharacterDescriptor('x', BIGFontHeightPxBytes, new byte[] {16,32,192,192,32,16,4,2,1,1,2,4}),
			new FontCharacterDescriptor('y', BIGFontHeightPxBytes, new byte[] {48,192,0,0,0,192,48,32,32,19,12,3,0,0}),
			new FontCharacterDescriptor('z', BIGFontHeightPxBytes, new byte[] {16,144,80,48,6,5,4,4}),
			new FontCharacterDescriptor('{', BIGFontHeightPxBytes, new byte[] {128,128,124,2,2,0,0,31,32,32}),
			new FontCharacterDescriptor('|', BIGFontHeightPxBytes, new byte[] {254,63}),
			new FontCharacterDescriptor('}', BIGFontHeightPxBytes, new byte[] {2,2,124,128,128,32,32,31,0,0}),
			new FontCharacterDescriptor('~', BIGFontHeightPxBytes, new byte[] {12,2,2,4,8,8,6,0,0,0,0,0,0,0}),
			new FontCharacterDescriptor('°', BIGFontHeightPxBytes, new byte[] {0,12,18,18,12,0,0,0,0,0,0,0}),
			new FontCharacterDescriptor('®', BIGFontHeightPxBytes, new byte[] {0,240,8,244,148,148,148,100,8,240,0,0,0,1,2,7,4,4,4,7,2,1,0,0}),
			new FontCharacterDescriptor('©', BIGFontHeightPxBytes, new byte[] {0,192,32,144,80,80,80,144,32,192,0,0,0,7,8,19,20,20,20,18,8,7,0,0}),
			new FontCharacterDescriptor('µ', BIGFontHeightPxBytes, new byte[] {0,252,0,0,0,0,0,0,252,0,0,0,0,255,2,4,4,4,4,2,7,0,0,0}),
			new FontCharacterDescriptor('ß', BIGFontHeightPxBytes, new byte[] {0,254,1,65,65,162,28,0,0,0,0,0,0,127,0,32,64,64,35,28,0,0,0,0}),
		};
        /// <summary>
        /// The smaller table has 100 entries, each built with SMALLFontHeightPxBytes. It has the
        /// same ASCII range as the big table plus '^', which the big table lacks. Its five extra
        /// characters appear in a different order ('®', '©', '°', 'µ', 'ß'). That does not matter,
        /// because lookups compare characters, not positions. This table also serves every
        /// FONT_SIZE value other than BIG. A new character added only to BIGFontTable would still
        /// come back null for any other size.
        /// </summary>
        private static readonly FontCharacterDescriptor[] SMALLFontTable = new[]
        {
			new FontCharacterDescriptor(' ', SMALLFontHeightPxBytes, new byte[] {0,0,0,0}),
			new FontCharacterDescriptor('!', SMALLFontHeightPxBytes, new byte[] {0,190,0,0}),
			new FontCharacterDescriptor('\"', SMALLFontHeightPxBytes, new byte[] {6,0,6,0}),
			new FontCharacterDescriptor('#', SMALLFontHeightPxBytes, new byte[] {72,252,72,252,72,0}),
			new FontCharacterDescriptor('$', SMALLFontHeightPxBytes, new byte[] {76,146,254,146,100,0}),
			new FontCharacterDescriptor('%', SMALLFontHeightPxBytes, new byte[] {140,108,16,104,100,0}),
			new FontCharacterDescriptor('&', SMALLFontHeightPxBytes, new byte[] {88,164,164,88,192,160,44,0}),
			new FontCharacterDescriptor('\'', SMALLFontHeightPxBytes, new byte[] {4,2,0}),
			new FontCharacterDescriptor('(', SMALLFontHeightPxBytes, new byte[] {0,124,130,0,0}),
			new FontCharacterDescriptor(')', SMALLFontHeightPxBytes, new byte[] {0,130,124,0,0}),
			new FontCharacterDescriptor('*', SMALLFontHeightPxBytes, new byte[] {36,24,126,24,36,0}),
			new FontCharacterDescriptor('+', SMALLFontHeightPxBytes, new byte[] {16,124,16,0,0}),
			new FontCharacterDescriptor(',', SMALLFontHeightPxBytes, new byte[] {0,160,96,0,0}),
			new FontCharacterDescriptor('-', SMALLFontHeightPxBytes, new byte[] {0,16,16,16,16,0}),
			new FontCharacterDescriptor('.', SMALLFontHeightPxBytes, new byte[] {0,128,128,0,0}),
			new FontCharacterDescriptor('/', SMALLFontHeightPxBytes, new byte[] {0,192,48,12,2,0}),
			new FontCharacterDescriptor('0', SMALLFontHeightPxBytes, new byte[] {124,226,154,134,124,0}),
			new FontCharacterDescriptor('1', SMALLFontHeightPxBytes, new byte[] {0,4,254,0,0}),
			new FontCharacterDescriptor('2', SMALLFontHeightPxBytes, new byte[] {196,162,146,140,0}),
			new FontCharacterDescriptor('3', SMALLFontHeightPxBytes, new byte[] {68,146,146,108,0}),
			new FontCharacterDescriptor('4', SMALLFontHeightPxBytes, new byte[] {96,88,70,254,64,0}),
			new FontCharacterDescriptor('5', SMALLFontHeightPxBytes, new byte[] {78,138,138,114,0}),
			new FontCharacterDescriptor('6', SMALLFontHeightPxBytes, new byte[] {124,146,146,100,0}),
			new FontCharacterDescriptor('7', SMALLFontHeightPxBytes, new byte[] {2,226,26,6,0}),
			new FontCharacterDescriptor('8', SMALLFontHeightPxBytes, new byte[] {108,146,146,108,0}),
			new FontCharacterDescriptor('9', SMALLFontHeightPxBytes, new byte[] {76,146,146,124,0}),
			new FontCharacterDescriptor(':', SMALLFontHeightPxBytes, new byte[] {0,72,72,0,0}),
			new FontCharacterDescriptor(';', SMALLFontHeightPxBytes, new byte[] {0,168,104,0,0}),
			new FontCharacterDescriptor('<', SMALLFontHeightPxBytes, new byte[] {16,40,68,130,0,0}),
			new FontCharacterDescriptor('=', SMALLFontHeightPxBytes, new byte[] {0,40,40,40,40,0}),
			new FontCharacterDescriptor('>', SMALLFontHeightPxBytes, new byte[] {130,68,40,16,0,0}),
			new FontCharacterDescriptor('?', SMALLFontHeightPxBytes, new byte[] {4,2,178,12,0,0}),
			new FontCharacterDescriptor('@', SMALLFontHeightPxBytes, new byte[] {124,130,186,170,60,0}),
			new FontCharacterDescriptor('A', SMALLFontHeightPxBytes, new byte[] {248,38,38,248,0}),
			new FontCharacterDescriptor('B', SMALLFontHeightPxBytes, new byte[] {254,146,146,108,0}),
			new FontCharacterDescriptor('C', SMALLFontHeightPxBytes, new byte[] {124,130,130,68,0}),
			new FontCharacterDescriptor('D', SMALLFontHeightPxBytes, new byte[] {254,130,130,124,0}),
			new FontCharacterDescriptor('E', SMALLFontHeightPxBytes, new byte[] {254,146,146,130,0}),
			new FontCharacterDescriptor('F', SMALLFontHeightPxBytes, new byte[] {254,18,18,2,0}),
			new FontCharacterDescriptor('G', SMALLFontHeightPxBytes, new byte[] {124,130,146,244,0}),
			new FontCharacterDescriptor('H', SMALLFontHeightPxBytes, new byte[] {254,16,16,254,0}),
			new FontCharacterDescriptor('I', SMALLFontHeightPxBytes, new byte[] {0,254,0}),
			new FontCharacterDescriptor('J', SMALLFontHeightPxBytes, new byte[] {64,128,128,126,0}),
			new FontCharacterDescriptor('K', SMALLFontHeightPxBytes, new byte[] {254,16,40,198,0}),
			new FontCharacterDescriptor('L', SMALLFontHeightPxBytes, new byte[] {254,128,128,128,0}),
			new FontCharacterDescriptor('M', SMALLFontHeightPxBytes, new byte[] {254,24,224,24,254,0}),
			new FontCharacterDescriptor('N', SMALLFontHeightPxBytes, new byte[] {254,24,96,254,0}),
			new FontCharacterDescriptor('O', SMALLFontHeightPxBytes, new byte[] {124,130,130,130,124,0}),
			new FontCharacterDescriptor('P', SMALLFontHeightPxBytes, new byte[] {254,34,34,28,0}),
			new FontCharacterDescriptor('Q', SMALLFontHeightPxBytes, new byte[] {124,162,66,188,0}),
			new FontCharacterDescriptor('R', SMALLFontHeightPxBytes, new byte[] {254,18,18,236,0}),
			new FontCharacterDescriptor('S', SMALLFontHeightPxBytes, new byte[] {76,146,146,100,0}),
			new FontCharacterDescriptor('T', SMALLFontHeightPxBytes, new byte[] {2,2,254,2,2,0}),
			new FontCharacterDescriptor('U', SMALLFontHeightPxBytes, new byte[] {126,128,128,126,0}),
			new FontCharacterDescriptor('V', SMALLFontHeightPxBytes, new byte[] {14,48,192,48,14,0}),
			new FontCharacterDescriptor('W', SMALLFontHeightPxBytes, new byte[] {30,224,30,224,30,0}),
			new FontCharacterDescriptor('X', SMALLFontHeightPxBytes, new byte[] {198,56,56,198,0}),
			new FontCharacterDescriptor('Y', SMALLFontHeightPxBytes, new byte[] {6,8,240,8,6,0}),
			new FontCharacterDescriptor('Z', SMALLFontHeightPxBytes, new byte[] {194,162,154,134,0,0}),
			new FontCharacterDescriptor('[', SMALLFontHeightPxBytes, new byte[] {0,254,130,0,0}),
			new FontCharacterDescriptor('\\', SMALLFontHeightPxBytes, new byte[] {0,2,12,48,192,0}),
			new FontCharacterDescriptor(']', SMALLFontHeightPxBytes, new byte[] {0,130,254,0,0,0}),
			new FontCharacterDescriptor('^', SMALLFontHeightPxBytes, new byte[] {4,2,4,0,0}),
			new FontCharacterDescriptor('_', SMALLFontHeightPxBytes, new byte[] {0,128,128,128,128,128,0}),
			new FontCharacterDescriptor('`', SMALLFontHeightPxBytes, new byte[] {2,4,0}),
			new FontCharacterDescriptor('a', SMALLFontHeightPxBytes, new byte[] {72,168,168,240,0,0}),
			new FontCharacterDescriptor('b', SMALLFontHeightPxBytes, new byte[] {254,136,136,112,0,0}),
			new FontCharacterDescriptor('c', SMALLFontHeightPxBytes, new byte[] {112,136,136,80,0,0}),
			new FontCharacterDescriptor('d', SMALLFontHeightPxBytes, new byte[] {112,136,136,254,0,0}),
			new FontCharacterDescriptor('e', SMALLFontHeightPxBytes, new byte[] {112,168,168,176,0,0}),
			new FontCharacterDescriptor('f', SMALLFontHeightPxBytes, new byte[] {16,252,20,16,0,0}),
			new FontCharacterDescriptor('g', SMALLFontHeightPxBytes, new byte[] {216,164,216,132,0,0}),
			new FontCharacterDescriptor('h', SMALLFontHeightPxBytes, new byte[] {252,16,16,224,0,0}),
			new FontCharacterDescriptor('i', SMALLFontHeightPxBytes, new byte[] {0,244,0,0}),
			new FontCharacterDescriptor('j', SMALLFontHeightPxBytes, new byte[] {128,128,244,0,0}),
			new FontCharacterDescriptor('k', SMALLFontHeightPxBytes, new byte[] {252,32,48,200,0,0}),
			new FontCharacterDescriptor('l', SMALLFontHeightPxBytes, new byte[] {0,252,0,0}),
			new FontCharacterDescriptor('m', SMALLFontHeightPxBytes, new byte[] {248,8,240,8,240,0}),
			new FontCharacterDescriptor('n', SMALLFontHeightPxBytes, new byte[] {0,248,8,8,240,0,0}),
			new FontCharacterDescriptor('o', SMALLFontHeightPxBytes, new byte[] {112,136,136,112,0,0}),
			new FontCharacterDescriptor('p', SMALLFontHeightPxBytes, new byte[] {252,36,36,24,0,0}),
			new FontCharacterDescriptor('q', SMALLFontHeightPxBytes, new byte[] {24,36,36,252,0,0}),
			new FontCharacterDescriptor('r', SMALLFontHeightPxBytes, new byte[] {248,16,8,0,0,0}),
			new FontCharacterDescriptor('s', SMALLFontHeightPxBytes, new byte[] {144,168,168,72,0,0}),
			new FontCharacterDescriptor('t', SMALLFontHeightPxBytes, new byte[] {8,252,136,0,0,0}),
			new FontCharacterDescriptor('u', SMALLFontHeightPxBytes, new byte[] {120,128,128,120,0,0}),
			new FontCharacterDescriptor('v', SMALLFontHeightPxBytes, new byte[] {56,192,192,56,0,0}),
			new FontCharacterDescriptor('w', SMALLFontHeightPxBytes, new byte[] {56,192,56,192,56,0}),
			new FontCharacterDescriptor('x', SMALLFontHeightPxBytes, new byte[] {200,48,48,200,0,0}),
			new FontCharacterDescriptor('y', SMALLFontHeightPxBytes, new byte[] {12,144,96,28,0,0}),
			new FontCharacterDescriptor('z', SMALLFontHeightPxBytes, new byte[] {200,168,152,136,0,0}),
			new FontCharacterDescriptor('{', SMALLFontHeightPxBytes, new byte[] {0,16,238,130,0,0}),
			new FontCharacterDescriptor('|', SMALLFontHeightPxBytes, new byte[] {0,0,254,0,0,0,0,0}),
			new FontCharacterDescriptor('}', SMALLFontHeightPxBytes, new byte[] {0,130,238,16,0,0}),
			new FontCharacterDescriptor('~', SMALLFontHeightPxBytes, new byte[] {0,16,8,16,8,0}),
			new FontCharacterDescriptor('®', SMALLFontHeightPxBytes, new byte[] {60,66,189,149,149,169,66,60,0}),
			new FontCharacterDescriptor('©', SMALLFontHeightPxBytes, new byte[] {60,66,153,165,165,149,66,60,0}),
			new FontCharacterDescriptor('°', SMALLFontHeightPxBytes, new byte[] {7,5,7,0,0}),
			new FontCharacterDescriptor('µ', SMALLFontHeightPxBytes, new byte[] {252,128,128,128,252,0,0,0}),
			new FontCharacterDescriptor('ß', SMALLFontHeightPxBytes, new byte[] {254,1,65,153,150,96,0,0}),
        };

		/// <summary>
		/// This returns the descriptor for Chr from the table that fontSize selects, or null when
		/// that table has no entry for it. The search is linear over about a hundred entries, with
		/// no index or cache, so each call costs up to one comparison per entry. Because the method
		/// returns null, FontCharacterDescriptor is a reference type. Callers receive the table's
		/// own instance, not a copy, so any change a caller makes through it would be seen by every
		/// later lookup of that character.
		/// </summary>
		internal static FontCharacterDescriptor GetCharacterDescriptor(char Chr, FONT_SIZE fontSize)
        {
			// Only FONT_SIZE.BIG selects BIGFontTable; any other value, including one cast from an
			// out-of-range integer, falls through to SMALLFontTable. For example, looking up '^'
			// with FONT_SIZE.BIG scans all 99 big entries, finds no match and ends in null. The
			// same character with any other size is found in the small table. The ternary is
			// evaluated once before the loop, so a single call never mixes entries from the two
			// tables.
			foreach (FontCharacterDescriptor c in (fontSize == FONT_SIZE.BIG ? BIGFontTable : SMALLFontTable))
            {
				// Matching is plain char equality: ordinal, case-sensitive and without any culture
				// or normalization step. 'a' and 'A' are separate entries, and 'A' never stands in
				// for a missing 'a'. A character that looks like a listed one but has a different
				// code unit will not match. Because the comparison works on single UTF-16 code
				// units, a character outside the Basic Multilingual Plane can never match any
				// entry.
				if (c.Character == Chr)
                {
					// The loop stops at the first entry whose character matches, so the rest of
					// the table is not examined. For 'A' in the big table, the search stops after
					// the space, the punctuation and the digits that come before it, rather than
					// scanning the whole table.
					return c;
                }
            }
			// This is reached only after every entry in the chosen table has been compared without
			// a match. That means 99 comparisons for BIG and 100 for the small table. Characters
			// in neither table, such as a line feed or 'Ä', always end here, as does '^' with
			// FONT_SIZE.BIG. Nothing is substituted or thrown, so callers must check for null
			// before using the result.
			return null;
		}
    }
}

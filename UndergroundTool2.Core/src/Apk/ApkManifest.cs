using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace UndergroundTool2.Core.Apk;

/// <summary>
/// The few facts an install needs out of an APK's own manifest -- which
/// package, which version, and which split it is -- read with no Android SDK
/// installed at all.
///
/// An APK manifest is binary XML: string pools and resource IDs, nothing this
/// tool can count on an <c>aapt</c> being installed to decode. What is read is
/// fixed-layout, though: the root <c>&lt;manifest&gt;</c> element's attributes
/// form one block in one chunk, its values local strings or android.R resource
/// IDs, and the root element always follows the string and resource-map
/// chunks. A manifest shaped any other way is reported as damaged, never
/// half-read.
/// </summary>
public sealed record ApkManifest(string Package, long VersionCode, string? VersionName, string? Split)
{
	/// <summary>
	/// A sanity bound on <c>AndroidManifest.xml</c>'s own size. Real manifests
	/// are a few kilobytes; what is checked is the entry's recorded size, so a
	/// decompression bomb is refused before it is decompressed.
	/// </summary>
	const int MaxManifestBytes = 4 * 1024 * 1024;

	const ushort XmlChunk = 0x0003;
	const ushort StringPoolChunk = 0x0001;
	const ushort ResourceMapChunk = 0x0180;
	const ushort StartElementChunk = 0x0102;
	const uint Utf8Flag = 1 << 8;

	const uint VersionCodeId = 0x0101021B;
	const uint VersionNameId = 0x0101021C;
	const uint VersionCodeMajorId = 0x01010576;

	const byte TypeString = 0x03;
	const byte TypeIntDec = 0x10;
	const byte TypeIntHex = 0x11;

	/// <summary>Reads the manifest out of an APK file.</summary>
	public static ApkManifest Read(string apkPath)
	{
		using var archive = ZipFile.OpenRead(apkPath);
		var entry = archive.GetEntry("AndroidManifest.xml")
			?? throw new InvalidDataException("It has no AndroidManifest.xml.");

		// Length is the uncompressed size the archive records, so this runs before anything is
		// inflated.
		if (entry.Length > MaxManifestBytes)
			throw new InvalidDataException("Its AndroidManifest.xml is too large.");

		using var entryStream = entry.Open();
		using var buffer = new MemoryStream();
		entryStream.CopyTo(buffer);

		try { return Parse(buffer.ToArray()); }
		catch (Exception ex) when (ex is ArgumentOutOfRangeException or IndexOutOfRangeException or OverflowException)
		{
			// An index or offset pointing past a pool, or a count no pool can hold: a
			// damaged manifest, reported like every other way of being damaged.
			throw new InvalidDataException("Its AndroidManifest.xml is damaged.");
		}
	}

	internal static ApkManifest Parse(ReadOnlySpan<byte> xml)
	{
		if (xml.Length < 8 || U16(xml, 0) != XmlChunk)
			throw new InvalidDataException("Its AndroidManifest.xml is not binary XML.");

		var strings = Array.Empty<string>();
		var resourceIds = Array.Empty<uint>();

		// The file chunk's header size is where the first child chunk begins.
		int at = U16(xml, 2);
		while (at + 8 <= xml.Length)
		{
			ushort type = U16(xml, at);
			int headerSize = U16(xml, at + 2);
			int size = (int)U32(xml, at + 4);
			// A chunk that is too small or runs past the end stops the walk, which ends in the
			// no-manifest error below.
			if (size < 8 || at + size > xml.Length)
				break;

			var chunk = xml.Slice(at, size);

			switch (type)
			{
				case StringPoolChunk:
					strings = StringPool(chunk);
					break;

				case ResourceMapChunk:
					// After the header come 4-byte ids, one per string index: a 24-byte chunk with
					// an 8-byte header holds 4.
					resourceIds = new uint[(size - headerSize) / 4];
					for (int i = 0; i < resourceIds.Length; i++)
						resourceIds[i] = U32(chunk, headerSize + i * 4);
					break;

				case StartElementChunk:
					// The first start element is the root, so nothing after it is read. The pools
					// must already have been seen, or every lookup yields null.
					return Manifest(chunk, headerSize, strings, resourceIds);
			}

			at += size;
		}

		throw new InvalidDataException("Its AndroidManifest.xml has no manifest element.");
	}

	// Binary XML reduced to what an install reads out of it.
	static ApkManifest Manifest(ReadOnlySpan<byte> element, int headerSize,
		string?[] strings, uint[] resourceIds)
	{
		// Past the element header, the field at 4 is the name's string index, and the attribute
		// offset at 8 counts from here.
		var start = element[headerSize..];
		var name = String(strings, U32(start, 4));
		if (name != "manifest")
			throw new InvalidDataException("Its AndroidManifest.xml does not start with a manifest element.");

		int attributeStart = U16(start, 8);
		int attributeSize = U16(start, 10);
		int attributeCount = U16(start, 12);

		string? package = null, split = null, versionName = null;
		long versionCode = 0, versionCodeMajor = 0;

		for (int i = 0; i < attributeCount; i++)
		{
			// Each attribute is read as 20 bytes at a stride of attributeSize. A slice past the
			// end throws ArgumentOutOfRangeException, which Read reports as damage.
			var attribute = start.Slice(attributeStart + i * attributeSize, 20);
			uint nameIndex = U32(attribute, 4);
			uint rawValue = U32(attribute, 8);
			byte valueType = attribute[15];
			uint data = U32(attribute, 16);

			// Names beyond the resource map have no id and fall to the by-name case.
			uint resourceId = nameIndex < resourceIds.Length ? resourceIds[nameIndex] : 0;

			// String-typed values are read from data, and any other type from the raw string
			// index, which may give null.
			var raw = valueType == TypeString ? String(strings, data) : String(strings, rawValue);
			bool isInteger = valueType is TypeIntDec or TypeIntHex;

			switch (resourceId)
			{
				// Only integer values count, so a reference leaves the code at 0.
				case VersionCodeId when isInteger:
					versionCode = data;
					break;

				case VersionCodeMajorId when isInteger:
					versionCodeMajor = data;
					break;

				case VersionNameId:
					versionName = valueType == TypeString ? raw : null;
					break;

				case 0:
					// What android:package and android:split are written as,
					// named in the string pool rather than by resource id.
					switch (String(strings, nameIndex))
					{
						case "package": package = raw; break;
						case "split": split = raw; break;
					}
					break;
			}
		}

		if (string.IsNullOrEmpty(package))
			throw new InvalidDataException("Its manifest names no package.");

		// The major part is the high 32 bits. With major 1 and code 5, this gives 4294967301. Both
		// are unsigned values, so nothing is sign-extended.
		return new ApkManifest(package, (versionCodeMajor << 32) | versionCode, versionName, split);
	}

	static string?[] StringPool(ReadOnlySpan<byte> pool)
	{
		int count = (int)U32(pool, 8);
		bool utf8 = (U32(pool, 16) & Utf8Flag) != 0;
		int stringsStart = (int)U32(pool, 20);
		int offsetsStart = U16(pool, 2);

		var strings = new string?[count];
		for (int i = 0; i < count; i++)
		{
			// String offsets count from stringsStart, not from the pool's start.
			int at = stringsStart + (int)U32(pool, offsetsStart + i * 4);
			strings[i] = utf8 ? Utf8At(pool, at) : Utf16At(pool, at);
		}

		return strings;
	}

	// UTF-8 pool strings lead with two lengths each: the first counts
	// characters, the second the bytes.
	static string Utf8At(ReadOnlySpan<byte> pool, int at)
	{
		// This skips the character count, which is one byte, or two when the top bit is set.
		at += (pool[at] & 0x80) != 0 ? 2 : 1;

		int length = pool[at];
		if ((length & 0x80) != 0)
		{
			// 0x81 0x02 gives (0x01 << 8) | 0x02 = 258 bytes.
			length = ((length & 0x7F) << 8) | pool[at + 1];
			at += 2;
		}
		else
		{
			at++;
		}

		return Encoding.UTF8.GetString(pool.Slice(at, length));
	}

	// UTF-16 pool strings lead with their length in 16-bit units -- two units
	// when the top bit of the first is set.
	static string Utf16At(ReadOnlySpan<byte> pool, int at)
	{
		int length = U16(pool, at);
		at += 2;
		if ((length & 0x8000) != 0)
		{
			// 0x8001 0x0002 gives (1 << 16) | 2 = 65538 units.
			length = ((length & 0x7FFF) << 16) | U16(pool, at);
			at += 2;
		}

		return Encoding.Unicode.GetString(pool.Slice(at, length * 2));
	}

	/// <summary>
	/// An index past the pool gives null instead of throwing.
	/// </summary>
	static string? String(string?[] strings, uint index)
		=> index < (uint)strings.Length ? strings[index] : null;

	static ushort U16(ReadOnlySpan<byte> bytes, int at) => BinaryPrimitives.ReadUInt16LittleEndian(bytes[at..]);
	static uint U32(ReadOnlySpan<byte> bytes, int at) => BinaryPrimitives.ReadUInt32LittleEndian(bytes[at..]);
}

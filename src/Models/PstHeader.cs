namespace IxsaTra.Models
{
    /// <summary>
    /// Represents the Microsoft Outlook PST/OST file header.
    /// Includes structural validation and recovery-related metadata.
    /// </summary>
    public sealed class PstHeader
    {
        /// <summary>
        /// PST signature ("!BDN" => 0x4E444221).
        /// </summary>
        public uint Magic { get; init; }

        /// <summary>
        /// PST client signature ("SM" => 0x4D53).
        /// </summary>
        public ushort ClientMagic { get; init; }

        /// <summary>
        /// PST format version.
        /// 14, 15 = ANSI
        /// 23 and later = Unicode
        /// </summary>
        public ushort Version { get; init; }

        /// <summary>
        /// Additional Outlook client version metadata.
        /// </summary>
        public ushort ClientVersion { get; init; }

        /// <summary>
        /// Creation platform identifier.
        /// </summary>
        public byte PlatformCreate { get; init; }

        /// <summary>
        /// Access platform identifier.
        /// </summary>
        public byte PlatformAccess { get; init; }

        /// <summary>
        /// Declared file EOF.
        /// </summary>
        public ulong FileEof { get; init; }

        /// <summary>
        /// NBT root block id.
        /// </summary>
        public ulong NbtBid { get; init; }

        /// <summary>
        /// NBT root block offset.
        /// </summary>
        public ulong NbtIb { get; init; }

        /// <summary>
        /// BBT root block id.
        /// </summary>
        public ulong BbtBid { get; init; }

        /// <summary>
        /// BBT root block offset.
        /// </summary>
        public ulong BbtIb { get; init; }

        /// <summary>
        /// Indicates whether this PST/OST uses Unicode format.
        /// </summary>
        public bool IsUnicode => Version >= 23;

        // ==========================================================
        // Recovery Validation Metadata
        // ==========================================================

        /// <summary>
        /// True when structural checks pass.
        /// </summary>
        public bool IsStructurallyValid { get; set; }

        /// <summary>
        /// CRC validation result for the partial CRC region.
        /// </summary>
        public bool PartialCrcValid { get; set; }

        /// <summary>
        /// CRC validation result for the full CRC region.
        /// </summary>
        public bool FullCrcValid { get; set; }

        /// <summary>
        /// Indicates whether the source header contains
        /// the minimum required size for validation.
        /// </summary>
        public bool HasRequiredLength { get; private set; }

        /// <summary>
        /// Indicates whether the PST magic value is valid.
        /// </summary>
        public bool MagicValid => Magic == 0x4E444221;

        /// <summary>
        /// Indicates whether the PST client magic is valid.
        /// </summary>
        public bool ClientMagicValid => ClientMagic == 0x4D53;

        /// <summary>
        /// Indicates whether the PST version is recognized.
        /// </summary>
        public bool VersionValid =>
            Version == 14 ||
            Version == 15 ||
            Version == 23 ||
            Version == 24 ||
            Version == 36;

        /// <summary>
        /// Indicates whether platform metadata is valid.
        /// </summary>
        public bool PlatformValid =>
            PlatformCreate == 1 &&
            PlatformAccess == 1;

        /// <summary>
        /// Full CRC value stored in the header.
        /// </summary>
        public uint? StoredFullCrc { get; private set; }

        /// <summary>
        /// Safely parses the PST header from raw bytes.
        /// Handles truncated or malformed files without exceptions.
        /// </summary>
        public static PstHeader FromBytes(byte[] buffer, int length)
        {
            // The local readers bound reads by length, not buffer.Length, so a partly filled
            // buffer is never read past its valid data.
            ulong ReadUInt64(int offset)
            {
                if (offset < 0 || offset + 8 > length)
                {
                    return 0;
                }

                return BitConverter.ToUInt64(buffer, offset);
            }

            ushort ReadUInt16(int offset)
            {
                if (offset < 0 || offset + 2 > length)
                {
                    return 0;
                }

                return BitConverter.ToUInt16(buffer, offset);
            }

            uint ReadUInt32(int offset)
            {
                if (offset < 0 || offset + 4 > length)
                {
                    return 0;
                }

                return BitConverter.ToUInt32(buffer, offset);
            }

            try
            {
                if (buffer == null)
                {
                    return new PstHeader();
                }

                //
                // Minimum required header size for PST detection.
                //

                if (length < 16)
                {
                    return new PstHeader();
                }

                ushort version = ReadUInt16(10);

                // ANSI headers use 32-bit fields at different offsets; every other version,
                // including unrecognized ones, is read with the 64-bit layout.
                bool ansiHeader =
                    version == 14 ||
                    version == 15;

                var header = new PstHeader
                {
                    Magic = ReadUInt32(0),

                    ClientMagic = ReadUInt16(8),

                    Version = version,

                    ClientVersion = ReadUInt16(12),

                    PlatformCreate =
                        length > 14
                            ? buffer[14]
                            : (byte)0,

                    PlatformAccess =
                        length > 15
                            ? buffer[15]
                            : (byte)0,

                    FileEof =
                        ansiHeader
                            ? ReadUInt32(168)
                            : ReadUInt64(184),

                    NbtBid =
                        ansiHeader
                            ? ReadUInt32(184)
                            : ReadUInt64(216),

                    NbtIb =
                        ansiHeader
                            ? ReadUInt32(188)
                            : ReadUInt64(224),

                    BbtBid =
                        ansiHeader
                            ? ReadUInt32(192)
                            : ReadUInt64(232),

                    BbtIb =
                        ansiHeader
                            ? ReadUInt32(196)
                            : ReadUInt64(240),

                    HasRequiredLength = length >= 479
                };

                //
                // Partial CRC validation region.
                //

                if (length >= 479)
                {
                    uint storedPartialCrc = ReadUInt32(4);

                    // The partial CRC covers 471 bytes starting at offset 8, that is bytes 8 to
                    // 478, which is why 479 bytes are required.
                    uint computedPartialCrc =
                        Services.PstCrc32.Compute(
                            buffer,
                            offset: 8,
                            count: 471);

                    header.PartialCrcValid =
                        storedPartialCrc == computedPartialCrc;
                }

                //
                // Full CRC validation.
                //

                if (length >= 528)
                {
                    header.StoredFullCrc =
                        ReadUInt32(524);

                    // The full CRC covers bytes 8 to 523 and is stored at 524, which needs 528
                    // bytes.
                    uint computedFullCrc =
                        Services.PstCrc32.Compute(
                            buffer,
                            offset: 8,
                            count: 516);

                    header.FullCrcValid =
                        header.StoredFullCrc == computedFullCrc;
                }

                // Neither CRC result takes part in structural validity; callers must check them
                // separately.
                header.IsStructurallyValid =
                    header.HasRequiredLength &&
                    header.MagicValid &&
                    header.ClientMagicValid &&
                    header.VersionValid &&
                    header.PlatformValid;

                return header;
            }
            catch
            {
                // Any failure yields a default header whose checks all come out invalid.
                return new PstHeader();
            }
        }
    }
}

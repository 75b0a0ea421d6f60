namespace MiteZo;

/// <summary>
/// Centralized media file extension lists. Files are categorised by what
/// kind of content they contain; the categories are processed differently
/// inside the app.
///
/// Every list is a <see cref="HashSet{String}"/> with
/// <see cref="StringComparer.OrdinalIgnoreCase"/> so a single canonical
/// ".ext" literal is enough to match "FILE.PNG", "clip.MP4",
/// "Render.pdf" etc without ToLower()-ing the input at every call site.
/// </summary>
public static class MediaExtensions
{
    #region Audio

    /// <summary>
    /// Static fields here initialize top to bottom. Photo copies CameraRaw and Metafile while
    /// initializing, so those two must stay declared above it; if moved below, they would still be
    /// null and the type initializer would throw. The copy is taken once, so entries added to
    /// CameraRaw or Metafile at runtime never reach Photo.
    /// </summary>
    public static readonly HashSet<string> Audio = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp3",     // MPEG audio
        ".ogg",     // Ogg Vorbis
        ".oga",     // Ogg audio
        ".mka",     // Matroska audio
        ".m4a",     // MPEG-4 audio
        ".aac",     // raw AAC
        ".flac",    // Free Lossless Audio Codec
        ".wv",      // WavPack
        ".mpc",     // Musepack
        ".ape",     // Monkey's Audio
        ".alac",    // Apple Lossless Audio Codec
        ".amr",     // Adaptive Multi-Rate speech
        ".tta",     // True Audio lossless
        // Dolby Digital
        ".ac3",
        // DTS
        ".dts",
        // Dolby TrueHD / MLP
        ".thd",
        ".mlp",
        // DTS-HD
        ".dtsma",
        ".dtshd",
        // RealAudio
        ".ra",
        // Opus / Speex
        ".opus",
        ".spx",
        // AIFF family
        ".aif",
        ".aiff",
        ".aifc",
        // Apple Core Audio Format
        ".caf",
        // Tom's lossless Audio Kompressor
        ".tak",
        // DSD audio
        ".dsf",
        ".dff",
        // MIDI
        ".midi",
        ".mid",
        // NeXT/Sun audio
        ".snd",
        ".au",
        // Tracker modules
        ".it",
        ".mo3",
        ".mod",
        ".mtm",
        ".s3m",
        ".umx",
        ".xm",
        // WAVE
        ".wav",
        // Windows Media Audio
        ".wma",
        // WebM audio
        ".weba",
        // MPEG Layer II
        ".mp2",
        ".mpa",
        // MPEG-4 audiobook / ringtone
        ".m4b",
        ".m4r",
        // Dolby Digital Plus
        ".eac3",
        ".ec3",
        // Sony Wave64
        ".w64",
    };

    #endregion Audio

    #region Video

    /// <summary>
    /// Like every set here, members carry the leading dot, which is the form Path.GetExtension
    /// returns. "Clip.M2TS" gives ".M2TS", which matches ".m2ts" under the ignore-case comparer.
    /// </summary>
    public static readonly HashSet<string> Video = new(StringComparer.OrdinalIgnoreCase)
    {
        // MPEG
        ".mpg",
        ".mpeg",
        ".mpeg1",
        ".mpeg2",
        ".mpeg4",
        ".mpe",
        ".m1v",
        ".m2v",
        ".mpv",
        ".mpv2",
        ".mp2v",
        ".m2p",
        // MPEG-TS
        ".ts",
        ".mts",         // AVCHD camcorders
        ".m2ts",        // Blu-ray
        ".m2t",
        // MPEG-PS and related
        ".vob",         // DVD-Video
        ".evo",         // HD-DVD
        ".pva",
        ".tp",
        ".tpr",
        ".trp",
        // MP4 family
        ".mp4",
        ".m4v",
        ".mp4v",
        ".mpv4",
        ".hdmov",
        ".mqv",
        // QuickTime / 3GP
        ".mov",
        ".3gp",
        ".3gpp",
        ".3g2",
        ".3gp2",
        ".k3g",
        // Matroska / WebM / AVI
        ".mkv",
        ".mk3d",
        ".webm",
        ".avi",
        ".divx",
        ".amv",
        // ASF / FLV / Ogg
        ".wmv",
        ".asf",
        ".flv",
        ".f4v",
        ".ogv",
        ".ogm",
        // RealMedia
        ".rm",
        ".rmvb",
        // Raw DV
        ".dv",
        // Material Exchange Format
        ".mxf",
        // Windows Recorded TV
        ".wtv",
        ".dav",
        // Rare containers
        ".y4m",
        ".ivf",
        ".nsv",
        ".nuv",
        ".mtv",
        ".flic",
        ".fli",
        ".flc",
        ".smk",
        ".bik",
        // Raw elementary streams
        ".h264",
        ".264",
        ".h265",
        ".265",
        ".hevc",
        ".mjpg",
        ".mjpeg",
    };

    #endregion Video

    #region CameraRaw / Metafile / Photo

    /// <summary>
    /// Camera RAW formats. They are included in <see cref="Photo"/>.
    /// </summary>
    public static readonly HashSet<string> CameraRaw = new(StringComparer.OrdinalIgnoreCase)
    {
        // Canon
        ".cr2",
        ".cr3",
        ".crw",
        // Nikon
        ".nef",
        ".nrw",
        // Sony
        ".arw",
        ".srf",
        ".sr2",
        // Olympus
        ".orf",
        // Fujifilm
        ".raf",
        // Panasonic / Leica
        ".rw2",
        ".raw",
        ".rwl",
        // Pentax
        ".pef",
        // Samsung
        ".srw",
        // Adobe Digital Negative
        ".dng",
        ".3fr",
        ".fff",
        ".iiq",
        ".x3f",
        ".erf",
        ".kdc",
        ".dcr",
        ".mrw",
        ".mos",
    };

    /// <summary>
    /// Windows metafiles. They are included in <see cref="Photo"/>.
    /// </summary>
    public static readonly HashSet<string> Metafile = new(StringComparer.OrdinalIgnoreCase)
    {
        ".wmf",
        ".emf",
    };

    /// <summary>
    /// Image formats: raster and vector images, plus <see cref="CameraRaw"/>
    /// and <see cref="Metafile"/>.
    /// </summary>
    public static readonly HashSet<string> Photo = new(
        // Raster and vector image extensions, then camera RAW and metafiles
        new[]
        {
            ".jpg", ".jpeg", ".jpe", ".jfif", ".jif",
            ".png", ".bmp", ".dib", ".ico",
            ".tif", ".tiff",
            ".jxr", ".wdp", ".hdp",
            ".dds", ".webp",
            ".heic", ".heif", ".hif", ".avif", ".jxl",
            ".svg", ".svgz",
            ".psd", ".tga",
            ".jp2", ".j2k",
            ".pcx", ".ppm", ".pgm", ".pbm", ".pnm", ".pam",
            ".qoi", ".exr", ".hdr", ".sgi", ".xpm",
        }.Concat(CameraRaw).Concat(Metafile),
        StringComparer.OrdinalIgnoreCase);

    #endregion CameraRaw / Metafile / Photo

    #region Document / Pdf / Slideshow

    /// <summary>
    /// .ai is listed here and in no other set, so an Illustrator file is classed as PDF rather than
    /// as Photo.
    /// </summary>
    public static readonly HashSet<string> Pdf = new(StringComparer.OrdinalIgnoreCase)
    {
        ".pdf",
        ".ai",          // Adobe Illustrator (PDF container)
    };

    /// <summary>
    /// Plain text and rich text sit with the Word formats, so a .txt or .rtf file is classed the
    /// same as a Word file.
    /// </summary>
    public static readonly HashSet<string> Document = new(StringComparer.OrdinalIgnoreCase)
    {
        ".doc",
        ".docx",
        ".txt",
        ".rtf",
    };

    /// <summary>
    /// Holds only .pptx. .ppt sits in LegacyPowerpoint, so a check against this set alone does not
    /// match older decks.
    /// </summary>
    public static readonly HashSet<string> Powerpoint = new(StringComparer.OrdinalIgnoreCase)
    {
        ".pptx",
    };

    /// <summary>
    /// Kept apart from Powerpoint so callers can tell the old binary format from .pptx.
    /// </summary>
    public static readonly HashSet<string> LegacyPowerpoint = new(StringComparer.OrdinalIgnoreCase)
    {
        ".ppt",
    };

    /// <summary>
    /// Single-entry sets stay HashSets so every category is tested with the same Contains call.
    /// </summary>
    public static readonly HashSet<string> Slideshow = new(StringComparer.OrdinalIgnoreCase)
    {
        ".slideshow",
    };

    /// <summary>
    /// .playlist belongs to no media category and is matched only here.
    /// </summary>
    public static readonly HashSet<string> Playlist = new(StringComparer.OrdinalIgnoreCase)
    {
        ".playlist",
    };

    #endregion Document / Pdf / Slideshow
}

/*
 * Loads the font files of a folder, matching "*.?tf" such as .ttf and .otf, sorted by path, as
 * font families addressed by file URI plus "#" and the file name. Cache builds one provider per
 * folder string on first request and reuses it afterwards.
 */
using Avalonia.Media;

namespace Peltebex.ProofMate.Converter;

/// <summary>
/// 用户字体目录：目录中的字体文件各为一个字体族（文件名即字体族名），首次按目录取时加载
/// </summary>
public sealed class UserDefineFontProvider
{
    public static readonly Cache Instances = new();

    private UserDefineFontProvider(string folder)
    {
        // A missing folder gives an empty list rather than an exception.
        FontFamilies = Directory.Exists(folder)
            ? Directory.GetFiles(folder, "*.?tf").Order()
                .Select(f => new FontFamily(new Uri(f).AbsoluteUri + "#" + Path.GetFileNameWithoutExtension(f))).ToList()
            : [];
    }

    public IReadOnlyList<FontFamily> FontFamilies { get; }

    public sealed class Cache
    {
        private readonly Dictionary<string, UserDefineFontProvider> _providers = new();

        /// <summary>
        /// Keys compare as exact strings, so two spellings of the same folder each get their own
        /// provider.
        /// </summary>
        public UserDefineFontProvider this[string folder]
            => _providers.TryGetValue(folder, out var provider) ? provider : _providers[folder] = new UserDefineFontProvider(folder);
    }
}

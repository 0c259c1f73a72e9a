// Stand-in for Orchard Core's media name normalizer (OrchardCore.Media): the file name an uploaded file is stored under.
namespace OrchardCore.Media;

public interface IMediaNameNormalizerService
{
    string NormalizeFileName(string fileName);
}

/// <summary>Keeps the name, without any folder the client sent and without characters a file name cannot hold.</summary>
internal sealed class MediaNameNormalizerService : IMediaNameNormalizerService
{
    public string NormalizeFileName(string fileName)
    {
        var name = Path.GetFileName(fileName.Replace('\\', '/')).Trim();
        return string.Concat(name.Select(character => Path.GetInvalidFileNameChars().Contains(character) ? '-' : character));
    }
}

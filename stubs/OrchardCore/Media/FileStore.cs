// Stand-in for Orchard Core's file storage abstractions (OrchardCore.FileStorage): a file or directory entry of a store, and the store's errors.
namespace OrchardCore.FileStorage;

public interface IFileStoreEntry
{
    string Path { get; }

    string Name { get; }

    string DirectoryPath { get; }

    long Length { get; }

    DateTime LastModifiedUtc { get; }

    bool IsDirectory { get; }
}

public class FileStoreException(string message) : Exception(message);

/// <summary>Thrown when a file is created where one already exists.</summary>
public class ExistsFileStoreException(string message) : FileStoreException(message);

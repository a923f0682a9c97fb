namespace TreeSong.Tests;

/// <summary>
/// Gives each test a new temporary folder and deletes it afterwards.
/// </summary>
public abstract class TemporaryFolderTest : IDisposable
{
    protected readonly string folder = Directory.CreateTempSubdirectory("treesong-tests-").FullName;

    public void Dispose() => Directory.Delete(folder, recursive: true);
}

namespace Drabeno.LocalCore.Security.Update;

/// <summary>Şema-ileri kurtarmada kurulum başlatma sayacı (anahtar: mevcut sürüm + db sürümü).</summary>
public interface ISchemaAheadAttemptStore
{
    (int Starts, DateTimeOffset? LastUtc) Read(string key);

    void RecordStart(string key, DateTimeOffset now);

    void Reset();
}

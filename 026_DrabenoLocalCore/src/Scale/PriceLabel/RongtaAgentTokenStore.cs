using Drabeno.LocalCore.Infrastructure;

namespace Drabeno.LocalCore.Scale.PriceLabel;

/// <summary>
/// Rongta senkron ajanının bearer token'ı: önce yapılandırma (Scale:PriceLabel:AgentToken,
/// RONGTA_AGENT_TOKEN), yoksa veri klasörünün Config altındaki rongta-agent.token dosyası.
/// Bulunamazsa null (ajan yalnız loopback'e güvenir).
/// </summary>
internal static class RongtaAgentTokenStore
{
    public const string TokenFileName = "rongta-agent.token";

    public static string? Resolve(IConfiguration config, IAppDataPaths? paths, ILogger logger)
    {
        var fromConfig = config["Scale:PriceLabel:AgentToken"] ?? config["RONGTA_AGENT_TOKEN"];
        if (!string.IsNullOrWhiteSpace(fromConfig))
            return fromConfig.Trim();

        if (paths is not null)
        {
            var file = Path.Combine(paths.ConfigDirectory, TokenFileName);
            if (File.Exists(file))
            {
                var fromFile = File.ReadAllText(file).Trim();
                if (fromFile.Length >= 16)
                    return fromFile;
            }
        }

        logger.LogWarning("Rongta ajan token'ı bulunamadı; istekler token'sız gider (ajan loopback modunda olmalı).");
        return null;
    }
}

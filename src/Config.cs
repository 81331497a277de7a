namespace DrasaTra
{
    internal static class Config
    {
        // Arquivo de configuração remota do launcher
        public const string ConfigUrl = "https://drasatra.example/launcher/launcher.txt";

        // Fallbacks caso o launcher.txt remoto não exista
        public const string FallbackFileListUrl = "https://cdn.drasatra.example/filelist.txt";
        public const string FallbackNewsUrl = "https://drasatra.example/api/launcher.php?r=noticias";
        // Status do servidor
        public const string FallbackServerUrl = "https://drasatra.example/api/launcher.php?r=status";
        public const string FallbackDiscordUrl = "https://discord.gg/example";
        public const string FallbackSiteUrl = "https://drasatra.example";

        // Nome do processo do client novo (x64/x86), sem .exe.
        public const string GameProcessName = "dvn";

        // Segurança: somente HTTPS (defina true apenas para testes locais)
        public const bool AllowInsecureHttp = false;
        public const int HttpTimeoutSeconds = 25;
        /// <summary>
        /// Separate from HttpTimeoutSeconds: this counts time with no bytes arriving, not total
        /// duration.
        /// </summary>
        public const int StallTimeoutSeconds = 90;   // aborta se nenhum byte chegar por tanto tempo
        public const long MaxTextBytes = 2L * 1024 * 1024;          // 2 MB para filelist/config/news
        /// <summary>
        /// Per-file and total limits bound what a remote file list can make the launcher download.
        /// </summary>
        public const long MaxSingleFileBytes = 4L * 1024 * 1024 * 1024; // 4 GB por arquivo
        public const long MaxTotalBytes = 40L * 1024 * 1024 * 1024;     // 40 GB por atualização
        public const int MaxFileListEntries = 200000;
        public const int MaxNewsItems = 12;
        public const int DownloadRetries = 3;

        // Registro
        public const string LauncherRegKey = @"Software\DrasaTra\Launcher";
        public const string ClientRegKey = @"SOFTWARE\Webzen\Mu2\Config";
        /// <summary>
        /// Named mutex shared by every launcher instance of the same user session; changing it
        /// breaks instance detection across versions.
        /// </summary>
        public const string MutexName = @"DrasaTraLauncher.SingleInstance";

        // Chaves públicas RSA pinadas para verificar assinaturas.
        public static readonly string[] SigningKeys =
        {
            @"<RSAKeyValue><Modulus>0F8Sabx475fUp3a7HukGepITyF4qdpgtmKHLcI2pAhJ2mh9o9LCwE2MS/j4ZHGmVFas6rJCBNNgtHLI5GjvsxQSsL1Zhm+w4zldVEwhYaGHH3HJtiojltT1N9M7bN/D6twoBadgggiOdfyJtaZOD6hWrnQyLuKE+1/u4BXwQ76Q1AFVwKKVYMSqo/6MmWisSURFeweJCf11VCJuZzCIDFdiRPYdqTJrRMF/ML+OTQUl3vpHu2Lq4hvEa11gs86f0ltTkettZFcX4+pFYe/6gP1oK4h186hnAUjMFpeyfbfmuAgbw/gczKvpnpE8FZISZqdd9H/jo58YcU+MfVefA0Q==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>",
        };

        // Executáveis do cliente, relativos à pasta do launcher.
        public static readonly string[] GameExecutables = { "x64/dvn.exe", "x86/dvn.exe" };

        // Caminhos que o launcher nunca sobrescreve/remove (configuração local do jogador)
        public static readonly string[] ProtectedPaths =
        {
            "config.ini",
            "Data/Local/config.ini",
            "x64/config.ini",
            "x86/config.ini",
            "ScreenShots"
        };
    }
}

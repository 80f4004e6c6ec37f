using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SolriNia.Models
{
    public class UpdateManifest
    {
        /// <summary>Versão do manifest. 0 ou menos = sem versão (valida tudo sempre).</summary>
        [JsonPropertyName("version")]
        public int Version { get; set; }

        /// <summary>URL do manifest completo usado pelo Full Check.</summary>
        [JsonPropertyName("full_system_url")]
        public string? FullSystemUrl { get; set; }

        /// <summary>Pastas de sistema do cliente. Vazio = "System".</summary>
        [JsonPropertyName("system_paths")]
        public List<string> SystemPaths { get; set; } = new List<string>();

        /// <summary>Pastas fora do System (ex.: Textures), colocadas ao lado dele.</summary>
        [JsonPropertyName("external_paths")]
        public List<string> ExternalPaths { get; set; } = new List<string>();

        [JsonPropertyName("files")]
        public List<UpdateFileInfo> Files { get; set; } = new List<UpdateFileInfo>();
    }

    public class UpdateFileInfo
    {
        /// <summary>Caminho relativo do arquivo final (após extrair, se o link for .zip).</summary>
        [JsonPropertyName("file_name")]
        public string FileName { get; set; } = "";

        [JsonPropertyName("url_link")]
        public string UrlLink { get; set; } = "";

        /// <summary>SHA-1 do arquivo final, em hexadecimal.</summary>
        [JsonPropertyName("sha1")]
        public string Sha1 { get; set; } = "";

        /// <summary>Versão do manifest em que o arquivo mudou. 0 = sem versão.</summary>
        [JsonPropertyName("version")]
        public int Version { get; set; }

        /// <summary>Instala só se ainda não existir (config do usuário).</summary>
        [JsonPropertyName("install_once")]
        public bool InstallOnce { get; set; }
    }
}

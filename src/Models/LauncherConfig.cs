/*
 * Plain settings classes read and written with System.Text.Json: each property is bound to an
 * explicit JSON key, and the nested objects form the sections. Property initializers supply the
 * defaults, so a key missing from the JSON keeps its default value after deserialization.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolriNia.Models
{
    public class LauncherConfig
    {
        [JsonPropertyName("window")]
        public WindowConfig Window { get; set; } = new WindowConfig();

        [JsonPropertyName("background")]
        public BackgroundConfig Background { get; set; } = new BackgroundConfig();

        [JsonPropertyName("progress_bar")]
        public ProgressBarConfig ProgressBar { get; set; } = new ProgressBarConfig();

        [JsonPropertyName("progress_label")]
        public ProgressLabelConfig ProgressLabel { get; set; } = new ProgressLabelConfig();

        [JsonPropertyName("download_button")]
        public DownloadButtonConfig DownloadButton { get; set; } = new DownloadButtonConfig();

        /// <summary>
        /// Unlike the other sections, CloseButton has no initializer, so it is null whenever the
        /// close_button key is absent.
        /// </summary>
        [JsonPropertyName("close_button")]
        public CloseButtonConfig CloseButton { get; set; }
        
        [JsonPropertyName("server")]
        public ServerConfig Server { get; set; } = new ServerConfig();
        
        [JsonPropertyName("game")]
        public GameConfig Game { get; set; } = new GameConfig();
        
        /// <summary>
        /// Both flags default to false when their keys are missing.
        /// </summary>
        [JsonPropertyName("registry_setup")]
        public bool RegistrySetup { get; set; }
        
        [JsonPropertyName("use_cef")]
        public bool UseCef { get; set; }

        /// <summary>Pasta de instalação do cliente. Se vazio, usa a pasta do launcher.</summary>
        [JsonPropertyName("install_path")]
        public string InstallPath { get; set; } = "";

        /// <summary>Extensões de arquivo a verificar na atualização (ex.: [".exe", ".ini", ".dll"]). Vazio = verificar todos. Inclua .ini e .dll se precisar atualizar configs.</summary>
        [JsonPropertyName("verify_extensions")]
        public List<string> VerifyExtensions { get; set; } = new List<string>();
    }

    public class GameConfig
    {
        /// <summary>
        /// Both defaults apply when the game section or one of its keys is missing; ExePath's
        /// default is a bare relative file name.
        /// </summary>
        [JsonPropertyName("exe_path")]
        public string ExePath { get; set; } = "l2.bin";

        [JsonPropertyName("args")]
        public string Args { get; set; } = "IP=127.0.0.1";
    }

    /// <summary>
    /// These section classes declare no properties, so any keys inside their JSON objects are
    /// ignored on deserialization and not written back on serialization.
    /// </summary>
    public class BackgroundConfig
    {
    }

    public class ProgressBarConfig
    {
    }

    public class ProgressLabelConfig
    {
    }

    public class DownloadButtonConfig
    {
    }

    public class CloseButtonConfig
    {
    }

    public class ServerConfig
    {
        /// <summary>
        /// Empty by default, so a configuration without this key yields no manifest URL.
        /// </summary>
        [JsonPropertyName("update_json_url")]
        public string UpdateJsonUrl { get; set; } = "";
    }

    public class WindowConfig
    {
        [JsonPropertyName("width")]
        public int Width { get; set; } = 640;

        [JsonPropertyName("height")]
        public int Height { get; set; } = 480;

        [JsonPropertyName("title")]
        public string Title { get; set; } = "SolriNia";

        [JsonPropertyName("frameless")]
        public bool Frameless { get; set; }

        /// <summary>
        /// This key is camelCase while the others use snake_case; with the default case-sensitive
        /// matching, an always_on_top key would not bind here.
        /// </summary>
        [JsonPropertyName("alwaysOnTop")]
        public bool AlwaysOnTop { get; set; }
    }
}

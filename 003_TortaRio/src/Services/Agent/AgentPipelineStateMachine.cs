using System.Text.Json;
using System.Text.Json.Serialization;

namespace TortaRio.Services.Agent;

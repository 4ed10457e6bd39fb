using System.Text.Json;

namespace TortaRio.Services.Agent;

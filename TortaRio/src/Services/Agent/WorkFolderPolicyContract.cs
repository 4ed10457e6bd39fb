using TortaRio.Models;

namespace TortaRio.Services.Agent;

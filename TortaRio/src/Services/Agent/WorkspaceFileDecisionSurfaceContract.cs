namespace TortaRio.Services.Agent;

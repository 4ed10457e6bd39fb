using System.Windows;
using System.Windows.Media;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using ADoc = DocumentFormat.OpenXml.Drawing;
using AWp  = DocumentFormat.OpenXml.Wordprocessing;

namespace TortaRio.Services.Agent;

using BetterPictureAddon.HDR;
using SCOverlay.API;

namespace BetterPictureAddon.Editor.UI
{
    public class HdrTonemappingPanel : UserControl
    {
        private HDRParameters _parameters;

        public event EventHandler? ParametersChanged;
        public event EventHandler? ParametersChangeCommitted;

        public HdrTonemappingPanel(IAddonHost host, HDRParameters parameters) => _parameters = new HDRParameters(parameters);

        public void SetParameters(HDRParameters parameters) => _parameters = new HDRParameters(parameters);
        public HDRParameters GetParameters() => new HDRParameters(_parameters);
    }
}

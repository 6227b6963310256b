using System.IO;
using System.Linq;
using System.Threading;
using Maps.Plugin.ChemiSem.Manager.Interfaces;
using Maps.Plugin.SEM.API.Injectables;
using Xunit;

namespace Maps.Plugin.ChemiSem.Manager.Tests
{
    public class AcquisitionTests
    {
        [Fact]
        public void StandaloneAcquisition_WritesMapsToElementChannels()
        {
            using var test = new TestHost();
            var layer = test.CreateEdsLayer(1, 2, 26, 29);

            var result = test.Sem.AcquireTileSet(layer, CancellationToken.None);

            Assert.Equal(SemAcquisitionResult.AllAcquired, result);
            var parameters = test.Parameters(layer);
            Assert.True(parameters.EdsProcessingCompleted);
            Assert.NotNull(parameters.EdsAnalysisParametersProcessed);
            var countChannels = test.Plugin.ChannelsManager.GetElementChannelsForMap(layer, EdsMapType.Count);
            Assert.Equal(new[] { 26, 29 }, countChannels.Keys.OrderBy(k => k));
        }
    }
}

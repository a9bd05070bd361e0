// Stand-in for ATV71Dtm's RsxParametersManagerBrick (ATV71Dtm.Services.Common.ParametersManagerTools), the
// maker's base of the drive's parameters managers: it only holds the additional data types and operations
// folders and the files encoder configuration that a brick's configuration names.
using ParametersManager.Architecture;

namespace ATV71Dtm.Services.Common.ParametersManagerTools
{
    /// <summary>
    /// Base of the drive's parameters manager bricks.
    /// </summary>
    public class RsxParametersManagerBrick : ParametersManagerBrick
    {
        protected string dataTypesFolder;

        protected string operationsFolder;

        protected string encoderConfigFile;
    }
}

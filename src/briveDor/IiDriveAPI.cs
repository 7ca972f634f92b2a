/*
 * Protocol contract that builds command byte arrays to read or write parameter sets and parses
 * received bytes into ParamSet lists.
 */
using System.Collections.Generic;
using briveDor.Parameters;

namespace briveDor
{
    public interface IiDriveAPI
    {
       List<ParamSet> ParseReceivedData(byte[] data);
       byte[] CreateGetParamSetCmd(ParamSetName paramSetName);
       byte[] CreateSetParamSetCmd(ParamSet paramSet);

       byte[] CreateGetPortConfigurationParamSetCmd(Channel ch);
    }
}

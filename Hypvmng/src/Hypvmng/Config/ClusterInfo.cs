/*
 * Plain data holder of four string fields that describe a cluster node and its cluster.
 */
using System.Management;
using System.Xml.XPath;

public struct ClusterInfo
    {
    public string strNodeName;
    public string strNodeInstanceID;
    public string strNodeAddress;
    public string strClusterName;
    }

namespace AdminPanelCompanion
{
    // Object edits that must reach the clients at once.
    internal static class Wave8Objects
    {
        internal static void WriteContainerBlob(ZDO zdo, byte[] blob)
        {
            if (zdo == null) return;
            InvCodec.WriteBlob(zdo, blob);
            if (ZDOMan.instance != null) ZDOMan.instance.ForceSendZDO(zdo.m_uid);
        }
    }
}

// Stand-in for the Pike resource cipher. By the project owner's rule no working decoder is part of
// this build: every use refuses.
using System;

public class Pike
{
    public Pike(uint key)
    {
    }

    public void Codec(ref byte[] bytes, int offset)
    {
        throw new NotSupportedException("Resource decryption (Pike) is left out of this build.");
    }
}

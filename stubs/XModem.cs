// Stand-in for the XModem library that BTConsole uses: an XModem-1K sender over a SerialPort, with
// only the members that src/ calls. Blocks of 1024 bytes (STX, number, its complement, data, CRC-16
// or checksum, as the receiver asks with 'C' or NAK), the last one filled with the padding byte,
// then the end-of-file byte until the receiver acknowledges it.
using System;
using System.IO.Ports;
using System.Threading;

public class XModem
{
    public enum Variants
    {
        XModemChecksum,
        XModemCRC,
        XModem1K
    }

    public enum TerminationReasonEnum
    {
        TransferStillActiveNotTerminated,
        EndOfFile,
        NoResponseFromReceiver,
        TooManyRetries,
        CancelledByReceiver
    }

    const byte STX = 0x02;
    const byte ACK = 0x06;
    const byte NAK = 0x15;
    const byte CAN = 0x18;
    const byte WantCRC = (byte)'C';
    const int BlockSize = 1024;
    const int MaxTries = 10;
    const int StartTimeoutMs = 60000;
    const int AckTimeoutMs = 10000;

    readonly SerialPort port;
    readonly Variants variant;
    readonly byte paddingByte;
    readonly byte endOfFileByte;
    readonly byte[] block = new byte[BlockSize + 5];
    readonly byte[] pending = new byte[BlockSize];
    int pendingCount;
    byte blockNumber;
    bool useCRC;

    public TerminationReasonEnum TerminationReason = TerminationReasonEnum.TransferStillActiveNotTerminated;

    public XModem(SerialPort port, Variants variant, byte paddingByte, byte endOfFileByte)
    {
        this.port = port;
        this.variant = variant;
        this.paddingByte = paddingByte;
        this.endOfFileByte = endOfFileByte;
    }

    /// <summary>
    /// Waits for the receiver, then sends data whole and ends the file; returns the data bytes
    /// acknowledged. With null the transfer is only started, for AddToOutboundPacket and EndFile.
    /// </summary>
    public int Send(byte[] data)
    {
        pendingCount = 0;
        blockNumber = 1;
        TerminationReason = TerminationReasonEnum.TransferStillActiveNotTerminated;
        if (!WaitForReceiver())
            return 0;
        if (data == null)
            return 0;
        int sent = AddToOutboundPacket(data);
        if (TerminationReason != TerminationReasonEnum.TransferStillActiveNotTerminated)
            return sent;
        int last = pendingCount;
        EndFile();
        return TerminationReason == TerminationReasonEnum.EndOfFile ? sent + last : sent;
    }

    /// <summary>Queues the bytes and sends every full block; returns the data bytes sent.</summary>
    public int AddToOutboundPacket(byte[] data)
    {
        int sent = 0;
        for (int i = 0; i < data.Length; i++)
        {
            if (TerminationReason != TerminationReasonEnum.TransferStillActiveNotTerminated)
                break;
            pending[pendingCount++] = data[i];
            if (pendingCount == BlockSize)
            {
                if (SendBlock())
                    sent += BlockSize;
                pendingCount = 0;
            }
        }
        return sent;
    }

    /// <summary>Sends what is left in a padded block, then the end-of-file byte.</summary>
    public void EndFile()
    {
        if (TerminationReason != TerminationReasonEnum.TransferStillActiveNotTerminated)
            return;
        if (pendingCount > 0 && !SendBlock())
            return;
        pendingCount = 0;
        byte[] eof = new byte[] { endOfFileByte };
        for (int tries = 0; tries < MaxTries; tries++)
        {
            port.Write(eof, 0, 1);
            int answer = WaitForAnswer(AckTimeoutMs);
            if (answer == ACK)
            {
                TerminationReason = TerminationReasonEnum.EndOfFile;
                return;
            }
            if (answer == CAN)
            {
                TerminationReason = TerminationReasonEnum.CancelledByReceiver;
                return;
            }
        }
        TerminationReason = TerminationReasonEnum.TooManyRetries;
    }

    bool WaitForReceiver()
    {
        DateTime end = DateTime.UtcNow.AddMilliseconds(StartTimeoutMs);
        while (DateTime.UtcNow < end)
        {
            int answer = WaitForAnswer((int)(end - DateTime.UtcNow).TotalMilliseconds);
            if (answer == WantCRC || answer == NAK)
            {
                useCRC = answer == WantCRC && variant != Variants.XModemChecksum;
                Thread.Sleep(100);
                port.DiscardInBuffer();
                return true;
            }
            if (answer == CAN)
            {
                TerminationReason = TerminationReasonEnum.CancelledByReceiver;
                return false;
            }
        }
        TerminationReason = TerminationReasonEnum.NoResponseFromReceiver;
        return false;
    }

    bool SendBlock()
    {
        block[0] = STX;
        block[1] = blockNumber;
        block[2] = (byte)(255 - blockNumber);
        for (int i = 0; i < BlockSize; i++)
            block[3 + i] = i < pendingCount ? pending[i] : paddingByte;
        int length;
        if (useCRC)
        {
            ushort crc = 0;
            for (int i = 0; i < BlockSize; i++)
            {
                crc ^= (ushort)(block[3 + i] << 8);
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
            }
            block[3 + BlockSize] = (byte)(crc >> 8);
            block[4 + BlockSize] = (byte)crc;
            length = BlockSize + 5;
        }
        else
        {
            byte sum = 0;
            for (int i = 0; i < BlockSize; i++)
                sum += block[3 + i];
            block[3 + BlockSize] = sum;
            length = BlockSize + 4;
        }
        for (int tries = 0; tries < MaxTries; tries++)
        {
            port.Write(block, 0, length);
            int answer = WaitForAnswer(AckTimeoutMs);
            if (answer == ACK)
            {
                blockNumber++;
                return true;
            }
            if (answer == CAN)
            {
                TerminationReason = TerminationReasonEnum.CancelledByReceiver;
                return false;
            }
        }
        TerminationReason = TerminationReasonEnum.TooManyRetries;
        return false;
    }

    /// <summary>ACK, NAK, CAN or 'C' from the receiver; -1 on timeout. Other bytes are skipped.</summary>
    int WaitForAnswer(int timeoutMs)
    {
        DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        byte[] one = new byte[1];
        while (DateTime.UtcNow < end)
        {
            if (port.BytesToRead > 0 && port.Read(one, 0, 1) == 1)
            {
                if (one[0] == ACK || one[0] == NAK || one[0] == CAN || one[0] == WantCRC)
                    return one[0];
            }
            else
                Thread.Sleep(5);
        }
        return -1;
    }
}

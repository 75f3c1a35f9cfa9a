// Stand-in for the CAN bridge and its native driver IxdaRioOpen.dll: neither can be had here.
// One bridge, one bus, kept in this library's static state. It exports the driver's 24 CAN_*
// functions (those the managed code does not call answer CAN_ERR_NOT_SUPPORTED) and two bus
// functions, Bus_SendPDO and Bus_SendEmergency, with which the example and the tests play a node.
// Built with g++ into a shared library named IxdaRioOpen.dll.
#include <cstring>
#include <map>
#include <mutex>
#include <thread>
#include <tuple>
#include <vector>
#include <chrono>

enum
{
    CAN_OK = 0,
    CAN_ERR_NOT_SUPPORTED = -1,
    CAN_ERR_NOT_CONNECTED = -2,
    CAN_ERR_ALREADY_CONNECTED = -3,
    CAN_ERR_NOTHING_TO_REUSE = -4,
    CAN_ERR_INVALID_PARAMETER = -5,
    CAN_ERR_NO_PDO = -6
};

struct CAN_EMCYMSG { unsigned short wErrorCode; unsigned char byErrorRegister; unsigned char abyData[5]; unsigned int dwTimeStamp; };
struct CAN_PDO { int dwValidMask; unsigned int dwCobId; unsigned int dwTimeStamp; unsigned char abyData[8]; };
struct CAN_SDORESULT { int wResultCode; unsigned int dwAbortCode; int dwSize; };
typedef void (*CAN_PDOCALLBACK)(int pdoNum, int overRun);
typedef void (*CAN_EMCYCALLBACK)(int errorType, int bridgeError, CAN_EMCYMSG emcyMsg, unsigned char nodeId);

static const int PdoSlots = 512;
static const unsigned int SdoAbortObjectDoesNotExist = 0x06020000;

static std::mutex bridgeMutex;
static bool connected = false;
static unsigned int connectedAddress = 0;
static std::chrono::steady_clock::time_point connectedAt;
static CAN_PDOCALLBACK pdoCallback = nullptr;
static CAN_EMCYCALLBACK emcyCallback = nullptr;
static CAN_PDO pdoSlots[PdoSlots];
static bool pdoSlotFull[PdoSlots];
static std::map<std::tuple<unsigned char, unsigned short, unsigned char>, std::vector<unsigned char>> objectDictionary;

static unsigned int TimeStamp()
{
    return (unsigned int)std::chrono::duration_cast<std::chrono::milliseconds>(std::chrono::steady_clock::now() - connectedAt).count();
}

static int CheckNode(unsigned char nodeId, CAN_SDORESULT* result)
{
    if (!connected)
    {
        return CAN_ERR_NOT_CONNECTED;
    }
    if (nodeId < 1 || nodeId > 127 || result == nullptr)
    {
        return CAN_ERR_INVALID_PARAMETER;
    }
    std::memset(result, 0, sizeof(CAN_SDORESULT));
    return CAN_OK;
}

extern "C" {

int CAN_Connect(unsigned int ipAddress, int reuseConnection)
{
    std::lock_guard<std::mutex> lock(bridgeMutex);
    if (connected)
    {
        if (!reuseConnection)
        {
            return CAN_ERR_ALREADY_CONNECTED;
        }
        return ipAddress == connectedAddress ? CAN_OK : CAN_ERR_NOTHING_TO_REUSE;
    }
    connected = true;
    connectedAddress = ipAddress;
    connectedAt = std::chrono::steady_clock::now();
    return CAN_OK;
}

int CAN_Disconnect(void)
{
    std::lock_guard<std::mutex> lock(bridgeMutex);
    if (!connected)
    {
        return CAN_ERR_NOT_CONNECTED;
    }
    connected = false;
    return CAN_OK;
}

int CAN_RegisterEvents(CAN_PDOCALLBACK pdoReceived, CAN_EMCYCALLBACK emcyReceived)
{
    std::lock_guard<std::mutex> lock(bridgeMutex);
    pdoCallback = pdoReceived;
    emcyCallback = emcyReceived;
    return CAN_OK;
}

int CAN_GetPDO(int pdoNum, CAN_PDO* pdo)
{
    std::lock_guard<std::mutex> lock(bridgeMutex);
    if (pdoNum < 0 || pdoNum >= PdoSlots || pdo == nullptr)
    {
        return CAN_ERR_INVALID_PARAMETER;
    }
    if (!pdoSlotFull[pdoNum])
    {
        return CAN_ERR_NO_PDO;
    }
    *pdo = pdoSlots[pdoNum];
    pdoSlotFull[pdoNum] = false;
    return CAN_OK;
}

int CAN_SDORead(unsigned char nodeId, unsigned short index, unsigned char subIndex, unsigned char* data, int size, CAN_SDORESULT* result)
{
    std::lock_guard<std::mutex> lock(bridgeMutex);
    int error = CheckNode(nodeId, result);
    if (error != CAN_OK)
    {
        return error;
    }
    auto entry = objectDictionary.find(std::make_tuple(nodeId, index, subIndex));
    if (entry == objectDictionary.end())
    {
        result->wResultCode = 1;
        result->dwAbortCode = SdoAbortObjectDoesNotExist;
        return CAN_OK;
    }
    int count = (int)entry->second.size() < size ? (int)entry->second.size() : size;
    std::memcpy(data, entry->second.data(), count);
    result->dwSize = count;
    return CAN_OK;
}

int CAN_SDOWrite(unsigned char nodeId, unsigned short index, unsigned char subIndex, const unsigned char* data, int size, CAN_SDORESULT* result)
{
    std::lock_guard<std::mutex> lock(bridgeMutex);
    int error = CheckNode(nodeId, result);
    if (error != CAN_OK)
    {
        return error;
    }
    if (size < 0)
    {
        return CAN_ERR_INVALID_PARAMETER;
    }
    objectDictionary[std::make_tuple(nodeId, index, subIndex)] = std::vector<unsigned char>(data, data + size);
    result->dwSize = size;
    return CAN_OK;
}

#define NOT_SUPPORTED(name) int name() { return CAN_ERR_NOT_SUPPORTED; }
NOT_SUPPORTED(CAN_EnumerateBridges)
NOT_SUPPORTED(CAN_SetTCPTimeout)
NOT_SUPPORTED(CAN_GetFirmwareVersion)
NOT_SUPPORTED(CAN_GetBridgeConfiguration)
NOT_SUPPORTED(CAN_SetBridgeConfiguration)
NOT_SUPPORTED(CAN_ResetBridge)
NOT_SUPPORTED(CAN_SetIPAddress)
NOT_SUPPORTED(CAN_GetLastBridgeError)
NOT_SUPPORTED(CAN_GetBridgeResetCode)
NOT_SUPPORTED(CAN_TransmitPDO)
NOT_SUPPORTED(CAN_RequestPDO)
NOT_SUPPORTED(CAN_RegisterPDO)
NOT_SUPPORTED(CAN_UnregisterPDOs)
NOT_SUPPORTED(CAN_SetPDOBufferSize)
NOT_SUPPORTED(CAN_EnumerateNodes)
NOT_SUPPORTED(CAN_FindNode)
NOT_SUPPORTED(CAN_SetNodeState)
NOT_SUPPORTED(CAN_GetNodeState)

// A node sends a PDO: the bridge keeps it in its slot and calls the PDO callback from a thread
// of its own, with overRun set when the slot still held a PDO that nobody fetched.
int Bus_SendPDO(int pdoNum, unsigned int cobId, const unsigned char* data, int size)
{
    if (pdoNum < 0 || pdoNum >= PdoSlots || size < 0 || size > 8)
    {
        return CAN_ERR_INVALID_PARAMETER;
    }
    int result = CAN_OK;
    std::thread bridge([&]()
    {
        CAN_PDOCALLBACK callback;
        int overRun;
        {
            std::lock_guard<std::mutex> lock(bridgeMutex);
            if (!connected)
            {
                result = CAN_ERR_NOT_CONNECTED;
                return;
            }
            CAN_PDO pdo = { (1 << size) - 1, cobId, TimeStamp(), { 0 } };
            std::memcpy(pdo.abyData, data, size);
            overRun = pdoSlotFull[pdoNum] ? 1 : 0;
            pdoSlots[pdoNum] = pdo;
            pdoSlotFull[pdoNum] = true;
            callback = pdoCallback;
        }
        if (callback != nullptr)
        {
            callback(pdoNum, overRun);
        }
    });
    bridge.join();
    return result;
}

// A node sends an emergency message: the bridge hands it to the emergency callback from a
// thread of its own.
int Bus_SendEmergency(unsigned char nodeId, unsigned short errorCode, unsigned char errorRegister, const unsigned char* data, int size)
{
    if (nodeId < 1 || nodeId > 127 || size < 0 || size > 5)
    {
        return CAN_ERR_INVALID_PARAMETER;
    }
    int result = CAN_OK;
    std::thread bridge([&]()
    {
        CAN_EMCYCALLBACK callback;
        CAN_EMCYMSG message = { errorCode, errorRegister, { 0 }, 0 };
        {
            std::lock_guard<std::mutex> lock(bridgeMutex);
            if (!connected)
            {
                result = CAN_ERR_NOT_CONNECTED;
                return;
            }
            std::memcpy(message.abyData, data, size);
            message.dwTimeStamp = TimeStamp();
            callback = emcyCallback;
        }
        if (callback != nullptr)
        {
            callback(0, 0, message, nodeId);
        }
    });
    bridge.join();
    return result;
}

}

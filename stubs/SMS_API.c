/* Stand-in for the sensor vendor's SMS_API.dll and the X-ray sensors attached to it, with only the
   four calls that the programs make. The attached sensors come from SMS_API_SENSORS: a
   comma-separated list of PID:TYPE:LOT:FIRMWARE entries in hex (e.g. 2000:1A:02F3:05); an entry
   that ends in '!' is a sensor whose pipe can't be opened: USB_OpenPipe returns null for it.
   Unset or empty means no sensor. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct
{
    uint16_t Xray_Incident_Threshold;
    uint16_t Xray_Integration_End_Threshold;
    double Integration_Time;
} UnitIntegrationParameter;

typedef struct
{
    UnitIntegrationParameter IntegParam;
    uint16_t Lot_Serial_No;
    uint8_t Sensor_Type;
    uint8_t Firmware_Version;
} UnitSensorInformation;

#define MAX_SENSORS 32
#define INVALID_HANDLE ((void *)(intptr_t)-1)
#define ERROR_INVALID_HANDLE 6u

static struct
{
    unsigned pid, type, lot, firmware;
    int broken, open, piped;
} sensors[MAX_SENSORS];
static int count = -1;

static void load(void)
{
    const char *p = getenv("SMS_API_SENSORS");
    int used;
    count = 0;
    while (p && count < MAX_SENSORS && sscanf(p, "%x:%x:%x:%x%n", &sensors[count].pid,
               &sensors[count].type, &sensors[count].lot, &sensors[count].firmware, &used) == 4)
    {
        p += used;
        sensors[count].broken = *p == '!';
        p += sensors[count++].broken;
        if (*p++ != ',')
            break;
    }
}

/* A sensor's handle is its place in the list plus one, so never 0 or -1. */
static int opened(void *device)
{
    intptr_t i = (intptr_t)device - 1;
    return i >= 0 && i < count && sensors[i].open ? (int)i : -1;
}

void *USB_OpenDevice(uint16_t productId)
{
    if (count < 0)
        load();
    for (int i = 0; i < count; i++)
    {
        if (sensors[i].pid == productId && !sensors[i].open)
        {
            sensors[i].open = 1;
            return (void *)(intptr_t)(i + 1);
        }
    }
    return INVALID_HANDLE;
}

void *USB_OpenPipe(void *device)
{
    int i = opened(device);
    if (i < 0)
        return INVALID_HANDLE;
    if (sensors[i].broken)
        return NULL;
    sensors[i].piped = 1;
    return (void *)(intptr_t)(0x100 + i);
}

uint32_t HPK_GetSensorInformation(void *device, UnitIntegrationParameter *integParam,
    UnitSensorInformation *sensorInfo)
{
    int i = opened(device);
    memset(sensorInfo, 0, sizeof *sensorInfo);
    if (i < 0 || !sensors[i].piped)
        return ERROR_INVALID_HANDLE;
    sensorInfo->IntegParam = *integParam;
    sensorInfo->Lot_Serial_No = (uint16_t)sensors[i].lot;
    sensorInfo->Sensor_Type = (uint8_t)sensors[i].type;
    sensorInfo->Firmware_Version = (uint8_t)sensors[i].firmware;
    return 0;
}

void USB_CloseDevice(void *device)
{
    int i = opened(device);
    if (i >= 0)
        sensors[i].open = sensors[i].piped = 0;
}

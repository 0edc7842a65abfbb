/*
 * Plain stand-in for Mapping.dll, the maker's native library that maps the tracked hand to
 * closures and angles, which QuatelinTracking calls through DllImport for each hand
 * (clap_*_right / clap_*_left) with the output of FingerTracking.dll. It is not the maker's
 * algorithm: a plain model written from its callers, with their struct layouts. The build
 * compiles it with gcc into a shared library of that name beside the program.
 *
 * Per hand, on each step:
 * - calibration: while the input STATUS is 1 it gathers each thimble's tilt relative to the
 *   bracelet (QUATERNION_THUMB / _INDEX / _MIDDLE, roll and pitch); when STATUS turns 2 their mean
 *   is the hand's reference pose, and the calibration is wrong (CALIBRATION_WRONG 1) when a
 *   thimble's roll or pitch spread more than STEADY_DEG meanwhile (the hand moved).
 *   CALIBRATION_STATUS is the input STATUS;
 * - closures: a finger's flexion (the angle of QUATERNION_WRIST_*) over 0..90 degrees, as 0..255
 *   (OUTPUT_I, OUTPUT_P, OUTPUT_M) and 0..1 (PERCENTAGE_CLOSURES: x index, y thumb, z middle);
 * - abductions: the index's and middle's roll away from the reference pose, 0..30 degrees; the
 *   thumb's roll and pitch away from it turn it about its rest angles, X 127.5 in 60..195 and Z -110
 *   in -120..-100 degrees, Y 0. With HAND_MODEL 1 (TYPE1) and the calibration done, X is given as
 *   0..1 over its range;
 * - RESET_TOF_COUNT: 1 on a step where the tracking reset a finger's open distance (RESET_TH).
 */
#include <math.h>
#include <string.h>

typedef struct { float x, y, z; } vec3;
/* System.Numerics.Vector4 (X, Y, Z, W): a quaternion with its scalar part last. */
typedef struct { float x, y, z, w; } quat;

typedef struct {
    quat QUATERNION_WRIST_INDEX, QUATERNION_WRIST_MIDDLE, QUATERNION_WRIST_THUMB;
    quat QUATERNION_INDEX, QUATERNION_MIDDLE, QUATERNION_THUMB;
    float ID_HAND, STATUS, RESET_TH, HAND_MODEL;
} InputsBus_Clap;

typedef struct { InputsBus_Clap inputsbus_b_clap; } ExtU_State_Identification_Gen_T_Clap;

typedef struct {
    unsigned char OUTPUT_I, OUTPUT_P, OUTPUT_M;
    unsigned char CALIBRATION_STATUS, CALIBRATION_WRONG, RESET_TOF_COUNT;
    float ABDUCTION_THUMB_Y, ABDUCTION_THUMB_X, ABDUCTION_THUMB_Z;
    float ABDUCTION_INDEX, ABDUCTION_MIDDLE;
    vec3 PERCENTAGE_CLOSURES;
} OutputBus_Clap;

typedef struct { OutputBus_Clap outputbus_b_clap; } ExtY_State_Identification_Gen_T_Clap;

#define STEADY_DEG 20.0f
#define TYPE1 1
#define DEG (180.0f / 3.14159265f)

enum { THUMB, INDEX, MIDDLE, FINGERS };

typedef struct {
    ExtU_State_Identification_Gen_T_Clap in;
    ExtY_State_Identification_Gen_T_Clap out;
    float status;                /* input STATUS of the previous step */
    long samples;
    float sum[FINGERS][2], low[FINGERS][2], high[FINGERS][2];
    float reference[FINGERS][2]; /* roll, pitch of the calibrated pose */
    unsigned char wrong;
} hand_t;

static hand_t hands[2];

static float clamp(float v, float low, float high)
{
    return fminf(fmaxf(v, low), high);
}

/* Roll (about X) and pitch (about Y) of a rotation, in degrees. */
static void angles(quat q, float out[2])
{
    out[0] = atan2f(2 * (q.w * q.x + q.y * q.z), 1 - 2 * (q.x * q.x + q.y * q.y)) * DEG;
    out[1] = asinf(clamp(2 * (q.w * q.y - q.z * q.x), -1, 1)) * DEG;
}

static float closure(quat q)
{
    float angle = 2 * atan2f(sqrtf(q.x * q.x + q.y * q.y + q.z * q.z), fabsf(q.w)) * DEG;
    return clamp(angle / 90, 0, 1);
}

static void calibrate(hand_t *h, float tilt[FINGERS][2], float status)
{
    if (status == 1 && h->status != 1) {
        h->samples = 0;
        h->wrong = 0;
    }
    if (status == 1) {
        for (int f = 0; f < FINGERS; f++) {
            for (int a = 0; a < 2; a++) {
                h->sum[f][a] = h->samples ? h->sum[f][a] + tilt[f][a] : tilt[f][a];
                h->low[f][a] = h->samples ? fminf(h->low[f][a], tilt[f][a]) : tilt[f][a];
                h->high[f][a] = h->samples ? fmaxf(h->high[f][a], tilt[f][a]) : tilt[f][a];
            }
        }
        h->samples++;
    } else if (h->status == 1 && h->samples > 0) {
        for (int f = 0; f < FINGERS; f++) {
            for (int a = 0; a < 2; a++) {
                h->reference[f][a] = h->sum[f][a] / h->samples;
                if (h->high[f][a] - h->low[f][a] > STEADY_DEG)
                    h->wrong = 1;
            }
        }
    }
    h->status = status;
}

static void step(hand_t *h)
{
    const InputsBus_Clap *in = &h->in.inputsbus_b_clap;
    OutputBus_Clap *out = &h->out.outputbus_b_clap;
    float tilt[FINGERS][2], away[FINGERS][2];

    angles(in->QUATERNION_THUMB, tilt[THUMB]);
    angles(in->QUATERNION_INDEX, tilt[INDEX]);
    angles(in->QUATERNION_MIDDLE, tilt[MIDDLE]);
    calibrate(h, tilt, in->STATUS);
    for (int f = 0; f < FINGERS; f++)
        for (int a = 0; a < 2; a++)
            away[f][a] = tilt[f][a] - h->reference[f][a];

    out->PERCENTAGE_CLOSURES.x = closure(in->QUATERNION_WRIST_INDEX);
    out->PERCENTAGE_CLOSURES.y = closure(in->QUATERNION_WRIST_THUMB);
    out->PERCENTAGE_CLOSURES.z = closure(in->QUATERNION_WRIST_MIDDLE);
    out->OUTPUT_I = (unsigned char)lroundf(255 * out->PERCENTAGE_CLOSURES.x);
    out->OUTPUT_P = (unsigned char)lroundf(255 * out->PERCENTAGE_CLOSURES.y);
    out->OUTPUT_M = (unsigned char)lroundf(255 * out->PERCENTAGE_CLOSURES.z);
    out->CALIBRATION_STATUS = (unsigned char)in->STATUS;
    out->CALIBRATION_WRONG = h->wrong;
    out->RESET_TOF_COUNT = in->RESET_TH != 0;

    out->ABDUCTION_INDEX = clamp(fabsf(away[INDEX][0]), 0, 30);
    out->ABDUCTION_MIDDLE = clamp(fabsf(away[MIDDLE][0]), 0, 30);
    out->ABDUCTION_THUMB_X = clamp(127.5f + away[THUMB][0], 60, 195);
    out->ABDUCTION_THUMB_Y = 0;
    out->ABDUCTION_THUMB_Z = clamp(-110 + away[THUMB][1], -120, -100);
    if (in->HAND_MODEL == TYPE1 && in->STATUS >= 2)
        out->ABDUCTION_THUMB_X = (out->ABDUCTION_THUMB_X - 60) / (195 - 60);
}

void tracking_version_clap(char *str, int len)
{
    if (len > 0) {
        strncpy(str, "Mapping stand-in 1.0", (size_t)len - 1);
        str[len - 1] = '\0';
    }
}

#define HAND(side, h) \
    void clap_initialize_##side(void) { memset(&(h), 0, sizeof(h)); } \
    void clap_step_##side(void) { step(&(h)); } \
    void clap_set_input_##side(const ExtU_State_Identification_Gen_T_Clap *input) { (h).in = *input; } \
    void clap_get_output_##side(ExtY_State_Identification_Gen_T_Clap *output) { *output = (h).out; }

HAND(right, hands[0])
HAND(left, hands[1])

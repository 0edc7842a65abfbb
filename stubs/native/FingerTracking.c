/*
 * Plain stand-in for FingerTracking.dll, the maker's native hand-tracking library, which
 * QuatelinTracking calls through DllImport for each hand (tracking_*_right / tracking_*_left).
 * It is not the maker's algorithm: a plain model written from its callers, with their struct
 * layouts. The build compiles it with gcc into a shared library of that name beside the program.
 *
 * Per hand, on each step:
 * - the tilt (roll, pitch) of the bracelet and of the three thimbles: the gyroscope (deg/s)
 *   integrated over the 10 ms sample period, pulled towards the accelerometer's tilt by the
 *   input's BETA gain of that unit (a complementary filter);
 * - QUATERNION_THUMB / _INDEX / _MIDDLE: each thimble's tilt relative to the bracelet;
 * - QUATERNION_WRIST_*: each finger's flexion from its distance sensor, a rotation about X from
 *   0 degrees at the finger's open distance to 90 at CLOSED_MM;
 * - STATUS: 1 while calibrating, the CALIBRATION_STEPS steps after tracking_timer2zero_* (or the
 *   load), in which it learns each finger's open distance (the farthest reading); then 2. After
 *   that, a finger that is open (its fed-back PERCENTAGE_CLOSURES under OPEN_CLOSURE) and reads
 *   farther than it learnt resets its open distance: RESET_TH is 1 on that step, else 0.
 * PERCENTAGE_CLOSURES, as Mapping.dll gives them: x index, y thumb, z middle (0..1).
 * tracking_initialize_* restarts the tilt filters and keeps the calibration.
 */
#include <math.h>
#include <string.h>

typedef struct { float x, y, z; } vec3;
/* System.Numerics.Vector4 (X, Y, Z, W): a quaternion with its scalar part last. */
typedef struct { float x, y, z, w; } quat;

typedef struct {
    vec3 Accel_Bracciale, Gyro_Bracciale;
    vec3 Accel_DitaleP, Gyro_DitaleP;
    float Tof_P;
    vec3 Accel_DitaleI, Gyro_DitaleI;
    float Tof_I;
    vec3 Accel_DitaleM, Gyro_DitaleM;
    float Tof_M;
    float ID_Hand, BETA_WRIST, BETA_THUMB, BETA_INDEX, BETA_MIDDLE;
    vec3 PERCENTAGE_CLOSURES;
} InputsBus;

typedef struct { InputsBus inputsbus_b; } ExtU_State_Identification_Gen_T;

typedef struct {
    quat QUATERNION_WRIST_INDEX, QUATERNION_WRIST_MIDDLE, QUATERNION_WRIST_THUMB;
    quat QUATERNION_INDEX, QUATERNION_MIDDLE, QUATERNION_THUMB;
    float ID_HAND, STATUS, RESET_TH;
} OutputBus;

typedef struct { OutputBus outputbus_b; } ExtY_State_Identification_Gen_T;

#define DT 0.01f
#define CALIBRATION_STEPS 200
#define CLOSED_MM 10.0f
#define OPEN_CLOSURE 0.05f
#define DEG (180.0f / 3.14159265f)

enum { WRIST, THUMB, INDEX, MIDDLE, UNITS };

typedef struct {
    ExtU_State_Identification_Gen_T in;
    ExtY_State_Identification_Gen_T out;
    int filtering;               /* the tilt filters hold a value */
    float roll[UNITS], pitch[UNITS];
    long timer;                  /* steps since tracking_timer2zero */
    float open[UNITS];           /* learnt open distance of THUMB, INDEX, MIDDLE */
} hand_t;

static hand_t hands[2];

/* Rotation about Y by pitch after a rotation about X by roll (degrees). */
static quat tilt(float roll, float pitch)
{
    float cr = cosf(roll / DEG / 2), sr = sinf(roll / DEG / 2);
    float cp = cosf(pitch / DEG / 2), sp = sinf(pitch / DEG / 2);
    quat q = { sr * cp, cr * sp, -sr * sp, cr * cp };
    return q;
}

/* conj(a) * b: b seen from a. */
static quat relative(quat a, quat b)
{
    quat q = {
        a.w * b.x - a.x * b.w - a.y * b.z + a.z * b.y,
        a.w * b.y + a.x * b.z - a.y * b.w - a.z * b.x,
        a.w * b.z - a.x * b.y + a.y * b.x - a.z * b.w,
        a.w * b.w + a.x * b.x + a.y * b.y + a.z * b.z,
    };
    return q;
}

static quat flexion(hand_t *h, int unit, float distance)
{
    float closure = 0;
    if (h->open[unit] > CLOSED_MM)
        closure = fminf(fmaxf((h->open[unit] - distance) / (h->open[unit] - CLOSED_MM), 0), 1);
    return tilt(closure * 90, 0);
}

static void step(hand_t *h)
{
    const InputsBus *in = &h->in.inputsbus_b;
    OutputBus *out = &h->out.outputbus_b;
    const vec3 *acc[UNITS] = { &in->Accel_Bracciale, &in->Accel_DitaleP, &in->Accel_DitaleI, &in->Accel_DitaleM };
    const vec3 *gyro[UNITS] = { &in->Gyro_Bracciale, &in->Gyro_DitaleP, &in->Gyro_DitaleI, &in->Gyro_DitaleM };
    const float beta[UNITS] = { in->BETA_WRIST, in->BETA_THUMB, in->BETA_INDEX, in->BETA_MIDDLE };
    const float distance[UNITS] = { 0, in->Tof_P, in->Tof_I, in->Tof_M };
    const float closure[UNITS] = { 0, in->PERCENTAGE_CLOSURES.y, in->PERCENTAGE_CLOSURES.x, in->PERCENTAGE_CLOSURES.z };
    quat q[UNITS];
    int reset = 0;

    for (int u = 0; u < UNITS; u++) {
        float roll = atan2f(acc[u]->y, acc[u]->z) * DEG;
        float pitch = atan2f(-acc[u]->x, sqrtf(acc[u]->y * acc[u]->y + acc[u]->z * acc[u]->z)) * DEG;
        if (h->filtering) {
            roll = (1 - beta[u]) * (h->roll[u] + gyro[u]->x * DT) + beta[u] * roll;
            pitch = (1 - beta[u]) * (h->pitch[u] + gyro[u]->y * DT) + beta[u] * pitch;
        }
        h->roll[u] = roll;
        h->pitch[u] = pitch;
        q[u] = tilt(roll, pitch);
    }
    h->filtering = 1;

    for (int u = THUMB; u < UNITS; u++) {
        if (h->timer < CALIBRATION_STEPS) {
            h->open[u] = fmaxf(h->open[u], distance[u]);
        } else if (closure[u] < OPEN_CLOSURE && distance[u] > h->open[u]) {
            h->open[u] = distance[u];
            reset = 1;
        }
    }
    h->timer++;

    out->QUATERNION_THUMB = relative(q[WRIST], q[THUMB]);
    out->QUATERNION_INDEX = relative(q[WRIST], q[INDEX]);
    out->QUATERNION_MIDDLE = relative(q[WRIST], q[MIDDLE]);
    out->QUATERNION_WRIST_THUMB = flexion(h, THUMB, distance[THUMB]);
    out->QUATERNION_WRIST_INDEX = flexion(h, INDEX, distance[INDEX]);
    out->QUATERNION_WRIST_MIDDLE = flexion(h, MIDDLE, distance[MIDDLE]);
    out->ID_HAND = in->ID_Hand;
    out->STATUS = h->timer <= CALIBRATION_STEPS ? 1 : 2;
    out->RESET_TH = (float)reset;
}

void tracking_version(char *str, int len)
{
    if (len > 0) {
        strncpy(str, "FingerTracking stand-in 1.0", (size_t)len - 1);
        str[len - 1] = '\0';
    }
}

#define HAND(side, h) \
    void tracking_initialize_##side(void) { (h).filtering = 0; } \
    void tracking_step_##side(void) { step(&(h)); } \
    void tracking_terminate_##side(void) { memset(&(h), 0, sizeof(h)); } \
    void tracking_timer2zero_##side(void) { (h).timer = 0; memset((h).open, 0, sizeof((h).open)); } \
    void tracking_set_input_##side(const ExtU_State_Identification_Gen_T *input) { (h).in = *input; } \
    void tracking_get_output_##side(ExtY_State_Identification_Gen_T *output) { *output = (h).out; } \
    void return_input_##side(ExtU_State_Identification_Gen_T *input) { *input = (h).in; }

HAND(right, hands[0])
HAND(left, hands[1])

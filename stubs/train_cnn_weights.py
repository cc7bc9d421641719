# Stand-in for the device's trained sleep posture model, which is not in the repository: trains the
# small CNN of SleepPostureClassifier on synthetic one-side maps (32 rows x 16 columns) and writes
# src/SleepCnnWeightsCmsis.Weights.cs, quantised to int8 so that the given fc constants hold.
# Run: python3 stubs/train_cnn_weights.py (needs numpy).
import os
import numpy as np

rng = np.random.default_rng(7)
YY, XX = np.mgrid[0:32, 0:16]
SCALES = {"conv1": 0.050997738, "conv2": 0.038382266, "conv3": 0.053225394, "fc1": 0.067468055, "fc2": 0.22427636}
FC_RESCALE = {"fc1": 1902723559 / 2**31 * 2**-9, "fc2": 1694887005 / 2**31 * 2**-10}
CHANNELS = [1, 4, 8, 8]
HIDDEN = 16


def person(supine):
    """A body along the rows: supine is broad with two legs apart, side is narrow with legs together."""
    img = np.zeros((32, 16))
    s, w = rng.uniform(0.65, 1.1), rng.uniform(0.8, 1.2)
    cx, top = rng.uniform(4.5, 10.5) if supine else rng.uniform(2, 13.5), rng.uniform(-1, max(3, 31 - 30 * s))

    def blob(cy, dx, ry, rx, amp):
        d = ((YY - top - cy * s) / (ry * s)) ** 2 + ((XX - cx - dx) / rx) ** 2
        img[:] += amp * rng.uniform(0.7, 1.3) * np.clip(1.2 - d, 0, 1)

    if supine:
        for args in [(2, 0, 2, 1.8, 120), (7, 0, 1.8, 5.5 * w, 150), (11, 0, 3, 4 * w, 90), (15.5, 0, 2, 5 * w, 170)]:
            blob(*args)
        apart = rng.uniform(2, 3.5) * w
        for sign in (-1, 1):
            blob(23, sign * apart, 6, 1.2, 110)
            blob(29, sign * apart, 1.2, 1, 140)
            if rng.random() < 0.5:
                blob(12, sign * 6 * w, 4, 0.8, 60)
    else:
        bend = rng.uniform(-2.5, 2.5)
        for args in [(2, 0, 2, 1.6, 130), (7, 0, 2, 2.5 * w, 200), (11, 0, 3, 2 * w, 100), (15.5, 0, 2.2, 3 * w, 210),
                     (21, bend / 2, 3, 2 * w, 120), (27, bend, 3.5, 1.8 * w, 110)]:
            blob(*args)
    img = img * rng.uniform(0.5, 1.3) + rng.normal(0, 4, img.shape)
    if rng.random() < 0.5:
        img = np.round(img / 25) * 25
    img[rng.random(img.shape) < 0.03] = 0
    return np.clip(img, 0, 255).round()


def dataset(n):
    labels = rng.integers(0, 2, n)
    return np.stack([person(label == 0) for label in labels])[..., None], labels


def im2col(x):
    p = np.pad(x, ((0, 0), (1, 1), (1, 1), (0, 0)))
    h, w = x.shape[1:3]
    return np.concatenate([p[:, ky:ky + h, kx:kx + w] for ky in range(3) for kx in range(3)], axis=-1)


def forward(params, x):
    cache, a = [], x / 255.0
    for i in range(3):
        w, b = params[2 * i], params[2 * i + 1]
        cols = im2col(a)
        z = cols @ w.reshape(len(b), -1).T + b
        cap = 127 * SCALES[f"conv{i + 1}"]
        r = np.clip(z, 0, cap)
        n, h, wd, c = r.shape
        blocks = r.reshape(n, h // 2, 2, wd // 2, 2, c)
        a = blocks.max(axis=(2, 4))
        mask = blocks == a[:, :, None, :, None]
        cache.append((cols, z, cap, mask, a.shape))
    flat = a.reshape(len(x), -1)
    z1 = flat @ params[6].T + params[7]
    h1 = np.clip(z1, 0, 127 * SCALES["fc1"])
    return h1 @ params[8].T + params[9], (cache, flat, z1, h1)


def backward(params, x, labels):
    logits, (cache, flat, z1, h1) = forward(params, x)
    p = np.exp(logits - logits.max(1, keepdims=True))
    p /= p.sum(1, keepdims=True)
    loss = -np.log(p[np.arange(len(x)), labels] + 1e-9).mean()
    d = p
    d[np.arange(len(x)), labels] -= 1
    d /= len(x)
    grads = [None] * 10
    grads[8], grads[9] = d.T @ h1, d.sum(0)
    d = (d @ params[8]) * ((z1 > 0) & (z1 < 127 * SCALES["fc1"]))
    grads[6], grads[7] = d.T @ flat, d.sum(0)
    d = (d @ params[6]).reshape(cache[-1][4])
    for i in (2, 1, 0):
        cols, z, cap, mask, _ = cache[i]
        n, h, w, c = z.shape
        d = (mask * d[:, :, None, :, None]).reshape(n, h, w, c) * ((z > 0) & (z < cap))
        grads[2 * i] = (d.reshape(-1, c).T @ cols.reshape(-1, cols.shape[-1])).reshape(params[2 * i].shape)
        grads[2 * i + 1] = d.reshape(-1, c).sum(0)
        if i:
            dcols = d @ params[2 * i].reshape(c, -1)
            inner = CHANNELS[i]
            dp = np.zeros((n, h + 2, w + 2, inner))
            for k in range(9):
                dp[:, k // 3:k // 3 + h, k % 3:k % 3 + w] += dcols[..., k * inner:(k + 1) * inner]
            d = dp[:, 1:-1, 1:-1]
    return loss, grads


def q31(m):
    frac, exp = np.frexp(m)
    q = int(round(frac * 2**31))
    return (q // 2, exp + 1) if q == 2**31 else (q, exp)


def requantize(acc, mult, shift):
    """As SleepPostureClassifier.Requantize: both steps round half away from zero."""
    def div(n, d):
        return np.sign(n) * (np.abs(n) // d)
    product = (acc.astype(np.int64) << max(shift, 0)) * mult
    high = div(product + np.sign(product) * (1 << 30), 1 << 31)
    rs = max(-shift, 0)
    return div(high + np.sign(high) * ((1 << rs) // 2), 1 << rs)


def quantise(params):
    out, s_in = {}, 1 / 255.0
    for i, name in enumerate(["conv1", "conv2", "conv3", "fc1", "fc2"]):
        w, b = params[2 * i], params[2 * i + 1]
        s_w = FC_RESCALE[name] * SCALES[name] / s_in if name in FC_RESCALE else np.abs(w).max() / 127
        mult, shift = q31(s_in * s_w / SCALES[name])
        out[name] = (np.clip(np.round(w / s_w), -127, 127).astype(int), np.round(b / (s_in * s_w)).astype(int), mult, shift)
        s_in = SCALES[name]
    return out


def int_forward(q, x):
    a = x.astype(np.int64)  # byte - 128 + the input offset 128
    for name in ["conv1", "conv2", "conv3"]:
        w, b, mult, shift = q[name]
        r = np.clip(requantize(im2col(a) @ w.reshape(len(b), -1).T + b, mult, shift), 0, 127)
        n, h, wd, c = r.shape
        a = r.reshape(n, h // 2, 2, wd // 2, 2, c).max(axis=(2, 4))
    a = a.reshape(len(x), -1)
    for name, low in [("fc1", 0), ("fc2", -128)]:
        w, b, mult, shift = q[name]
        a = np.clip(requantize(a @ w.T + b, mult, shift), low, 127)
    return a


def main():
    shapes = []
    for i in range(3):
        shapes += [(CHANNELS[i + 1], 3, 3, CHANNELS[i]), (CHANNELS[i + 1],)]
    shapes += [(HIDDEN, 64), (HIDDEN,), (2, HIDDEN), (2,)]
    params = [rng.normal(0, np.sqrt(2 / np.prod(s[1:])), s) if len(s) > 1 else np.zeros(s) for s in shapes]
    m = [np.zeros_like(p) for p in params]
    v = [np.zeros_like(p) for p in params]
    x, y = dataset(6000)
    tx, ty = dataset(1000)
    limits = {6: 127 * FC_RESCALE["fc1"] * SCALES["fc1"] / SCALES["conv3"], 8: 127 * FC_RESCALE["fc2"] * SCALES["fc2"] / SCALES["fc1"]}
    step = 0
    for epoch in range(12):
        order = rng.permutation(len(x))
        for start in range(0, len(x), 64):
            idx = order[start:start + 64]
            loss, grads = backward(params, x[idx], y[idx])
            step += 1
            for k, g in enumerate(grads):
                m[k] = 0.9 * m[k] + 0.1 * g
                v[k] = 0.999 * v[k] + 0.001 * g * g
                params[k] -= 0.003 * (m[k] / (1 - 0.9**step)) / (np.sqrt(v[k] / (1 - 0.999**step)) + 1e-8)
                if k in limits:
                    params[k] = np.clip(params[k], -limits[k], limits[k])
        q = quantise(params)
        acc = (int_forward(q, tx).argmax(1) == ty).mean()
        print(f"epoch {epoch}: loss {loss:.3f}, int8 test accuracy {acc:.3f}")
    write(q)


def write(q):
    lines = ["// Stand-in weights for the device's trained model, which is not in the repository. Written by",
             "// stubs/train_cnn_weights.py from a network trained on synthetic one-side maps; do not edit.",
             "namespace PressureSleepCapture;", "", "static partial class SleepCnnWeightsCmsis", "{"]
    for name in ["conv1", "conv2", "conv3", "fc1", "fc2"]:
        w, b, mult, shift = q[name]
        if name.startswith("conv"):
            lines += [f"\tpublic const int {name}_multiplier = {mult};", f"\tpublic const int {name}_shift = {shift};"]
        for kind, values, typ in [("weights", w, "sbyte"), ("bias", b, "int")]:
            chunks = [""]
            for value in values.ravel():
                chunks[-1:] = [chunks[-1] + f"{value},"] if len(chunks[-1]) < 96 else [chunks[-1], f"{value},"]
            lines.append(f"\tpublic static readonly {typ}[] {name}_{kind} =\n\t[\n" + "\n".join(f"\t\t{c}" for c in chunks) + "\n\t];")
    lines.append("}")
    path = os.path.join(os.path.dirname(__file__), "..", "src", "SleepCnnWeightsCmsis.Weights.cs")
    with open(path, "w", encoding="utf-8") as f:
        f.write("\n".join(lines) + "\n")


if __name__ == "__main__":
    main()

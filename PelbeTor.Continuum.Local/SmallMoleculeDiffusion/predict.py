#!/usr/bin/env python3
"""PelbeTor small-molecule geometry engine.

Reads one JSON request on standard input and writes one JSON reply on standard output:
  {"mode": "depict" | "view3d" | "predict", "smiles" (or "structure"): "..."}
  -> {"ok": true, ...} or {"ok": false, "code": "...", "error": "..."}

depict   2D drawing as a base64 PNG.
view3d   one embedded, force-field optimised conformer (atoms with coordinates in angstrom, bonds).
predict  geometry descriptors of that conformer for the diffusion model: convex-hull volume of the
         van der Waals spheres, Perrin shape factor of the equivalent spheroid, H-bond donor count.
Needs RDKit, NumPy and SciPy (Debian: python3-rdkit, python3-numpy, python3-scipy).
"""
import base64
import json
import math
import sys

RANDOM_SEED = 24301
SPHERE_POINTS = 96
MAX_HEAVY_ATOMS = 200
PROTOCOL = "rdkit-etkdgv3-seed24301-{ff}-bondi-vdw-convex-hull-v1"


def reply(payload, stream=sys.stdout):
    stream.write(json.dumps(payload, allow_nan=False))
    stream.write("\n")
    stream.flush()


def fail(code, message):
    reply({"ok": False, "code": code, "error": message})
    return 0


def read_request():
    raw = sys.stdin.read()
    request = json.loads(raw)
    if not isinstance(request, dict):
        raise ValueError("The request must be a JSON object.")
    # Keys are matched without regard to case: callers serialise either camelCase or PascalCase.
    lowered = {str(k).lower(): v for k, v in request.items()}
    mode = lowered.get("mode")
    text = lowered.get("smiles", lowered.get("structure"))
    return mode, text


def parse(Chem, text):
    if not isinstance(text, str) or not text.strip() or len(text) > 4096 or any(c.isspace() for c in text.strip()):
        return None
    return Chem.MolFromSmiles(text.strip())


def depict(Chem, mol):
    from rdkit.Chem import rdDepictor
    from rdkit.Chem.Draw import rdMolDraw2D
    rdDepictor.SetPreferCoordGen(True)
    rdDepictor.Compute2DCoords(mol)
    drawer = rdMolDraw2D.MolDraw2DCairo(480, 360)
    drawer.drawOptions().clearBackground = True
    rdMolDraw2D.PrepareAndDrawMolecule(drawer, mol)
    drawer.FinishDrawing()
    png = drawer.GetDrawingText()
    return {"ok": True, "smiles": Chem.MolToSmiles(mol), "pngBase64": base64.b64encode(png).decode("ascii")}


def conformer(Chem, mol):
    """Adds hydrogens, embeds with ETKDGv3 (fixed seed) and optimises with MMFF94, else UFF."""
    from rdkit.Chem import AllChem
    if mol.GetNumHeavyAtoms() > MAX_HEAVY_ATOMS:
        raise GeometryError("too_large", "The structure exceeds %d heavy atoms." % MAX_HEAVY_ATOMS)
    hydrogenated = Chem.AddHs(mol)
    params = AllChem.ETKDGv3()
    params.randomSeed = RANDOM_SEED
    if AllChem.EmbedMolecule(hydrogenated, params) != 0:
        params.useRandomCoords = True
        if AllChem.EmbedMolecule(hydrogenated, params) != 0:
            raise GeometryError("embedding_failed", "No 3D conformer could be embedded for this structure.")
    warnings = []
    if AllChem.MMFFHasAllMoleculeParams(hydrogenated):
        field = "mmff94"
        status = AllChem.MMFFOptimizeMolecule(hydrogenated, maxIters=5000)
    elif AllChem.UFFHasAllMoleculeParams(hydrogenated):
        field = "uff"
        status = AllChem.UFFOptimizeMolecule(hydrogenated, maxIters=5000)
        warnings.append("MMFF94 has no parameters for this structure; UFF was used.")
    else:
        field = "none"
        status = 0
        warnings.append("No force field covers this structure; the embedded ETKDG geometry is not optimised.")
    if status != 0:
        warnings.append("Force-field optimisation stopped before convergence.")
    return hydrogenated, field, warnings


class GeometryError(Exception):
    def __init__(self, code, message):
        super().__init__(message)
        self.code = code


def view3d(Chem, mol):
    hydrogenated, field, warnings = conformer(Chem, mol)
    positions = hydrogenated.GetConformer().GetPositions()
    atoms = [{"element": atom.GetSymbol(), "x": float(p[0]), "y": float(p[1]), "z": float(p[2]),
              "charge": atom.GetFormalCharge(), "isotope": atom.GetIsotope()}
             for atom, p in zip(hydrogenated.GetAtoms(), positions)]
    bonds = [{"a": bond.GetBeginAtomIdx(), "b": bond.GetEndAtomIdx(), "order": float(bond.GetBondTypeAsDouble())}
             for bond in hydrogenated.GetBonds()]
    return {"ok": True, "smiles": Chem.MolToSmiles(mol), "method": PROTOCOL.format(ff=field),
            "atoms": atoms, "bonds": bonds, "warnings": warnings}


def sphere_directions(count):
    """Fibonacci lattice of unit vectors, nearly uniform on the sphere."""
    import numpy as np
    index = np.arange(count) + 0.5
    polar = np.arccos(1 - 2 * index / count)
    azimuth = math.pi * (1 + 5 ** 0.5) * index
    return np.column_stack((np.cos(azimuth) * np.sin(polar), np.sin(azimuth) * np.sin(polar), np.cos(polar)))


def perrin_factor(semi_axes):
    """f0/f of the spheroid closest to the given ellipsoid semi-axes (Perrin 1934); 1 for a sphere."""
    a, b, c = sorted(semi_axes, reverse=True)
    if a - b >= b - c:
        axial, equatorial = a, math.sqrt(b * c)      # prolate: one long axis
    else:
        axial, equatorial = c, math.sqrt(a * b)      # oblate: one short axis
    p = axial / equatorial
    if abs(p - 1) < 1e-6:
        return 1.0
    if p > 1:
        s = math.sqrt(p * p - 1)
        ratio = p ** (-1 / 3) * s / math.log(p + s)
    else:
        s = math.sqrt(1 - p * p)
        ratio = p ** (-1 / 3) * s / math.atan(s / p)
    return 1.0 / ratio


def predict(Chem, mol):
    import numpy as np
    from scipy.spatial import ConvexHull
    from rdkit.Chem import rdMolDescriptors
    if len(Chem.GetMolFrags(mol)) != 1:
        raise GeometryError("multiple_components", "Enter one molecule: dotted SMILES describe several components.")
    hydrogenated, field, warnings = conformer(Chem, mol)
    table = Chem.GetPeriodicTable()
    centres = np.asarray(hydrogenated.GetConformer().GetPositions(), dtype=float)
    radii = np.array([table.GetRvdw(atom.GetAtomicNum()) for atom in hydrogenated.GetAtoms()], dtype=float)
    directions = sphere_directions(SPHERE_POINTS)
    surface = (centres[:, None, :] + radii[:, None, None] * directions[None, :, :]).reshape(-1, 3)
    hull = ConvexHull(surface)
    # Second moments of the atoms as uniform van der Waals spheres; an ellipsoid with the same
    # moments has semi-axes sqrt(5 * eigenvalue).
    weights = radii ** 3
    centre = (weights[:, None] * centres).sum(axis=0) / weights.sum()
    offsets = centres - centre
    gyration = (weights[:, None, None] * (offsets[:, :, None] * offsets[:, None, :])).sum(axis=0) / weights.sum()
    gyration += np.eye(3) * (weights * radii ** 2 / 5).sum() / weights.sum()
    eigenvalues = np.clip(np.linalg.eigvalsh(gyration), 1e-12, None)
    semi_axes = np.sqrt(5 * eigenvalues)
    volume = float(hull.volume)
    result = {
        "ok": True,
        "smiles": Chem.MolToSmiles(mol),
        "source": "Computed locally: RDKit %s conformer (%s), convex hull of Bondi van der Waals spheres (SciPy Qhull)." % (_rdkit_version(), field),
        "geometryProtocol": PROTOCOL.format(ff=field),
        "hullVolumeA3": volume,
        "perrinFactor": float(perrin_factor(semi_axes)),
        "donorCount": int(rdMolDescriptors.CalcNumHBD(mol)),
        "angularRg2A2": float(np.trace(gyration)),
        "rgVhullRatio": float(math.sqrt(np.trace(gyration)) / volume ** (1 / 3)),
        "atomCount": hydrogenated.GetNumAtoms(),
        "warnings": warnings,
    }
    if not all(math.isfinite(result[k]) and result[k] > 0 for k in ("hullVolumeA3", "perrinFactor")):
        raise GeometryError("invalid_geometry", "The conformer gave non-finite geometry descriptors.")
    return result


def _rdkit_version():
    import rdkit
    return rdkit.__version__


def main():
    try:
        mode, text = read_request()
    except (ValueError, UnicodeDecodeError) as error:
        return fail("invalid_request", "Unreadable JSON request: %s" % error)
    if mode not in ("depict", "view3d", "predict"):
        return fail("invalid_request", "Mode must be depict, view3d or predict.")
    try:
        from rdkit import Chem, RDLogger
        import numpy  # noqa: F401
        import scipy  # noqa: F401
    except ImportError as error:
        return fail("missing_dependencies", "RDKit, NumPy and SciPy are required: %s" % error)
    RDLogger.DisableLog("rdApp.*")
    mol = parse(Chem, text)
    if mol is None:
        return fail("invalid_smiles", "The SMILES string could not be parsed.")
    try:
        if mode == "depict":
            reply(depict(Chem, mol))
        elif mode == "view3d":
            reply(view3d(Chem, mol))
        else:
            reply(predict(Chem, mol))
    except GeometryError as error:
        return fail(error.code, str(error))
    except Exception as error:  # the caller reads a reply, never a traceback
        return fail("geometry_failed", "%s: %s" % (type(error).__name__, error))
    return 0


if __name__ == "__main__":
    sys.exit(main())

// Stand-in for Managed DirectX's math types (Microsoft.DirectX): Vector3, Vector4, Matrix and
// Plane, with Direct3D's conventions: row vectors (v * M), left-handed view and projection.
using System;

namespace Microsoft.DirectX
{
    // Profiles are saved with BinaryFormatter, so this keeps exactly the three fields X, Y, Z.
    [Serializable]
    public struct Vector3
    {
        public float X;
        public float Y;
        public float Z;

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Vector3 Empty
        {
            get { return new Vector3(0f, 0f, 0f); }
        }

        public float Length()
        {
            return (float)Math.Sqrt(X * X + Y * Y + Z * Z);
        }

        // As D3DX does, a zero vector stays zero, so a rotation about it is a plain scaling by cos.
        public void Normalize()
        {
            float length = Length();
            if (length == 0f)
            {
                return;
            }
            X /= length;
            Y /= length;
            Z /= length;
        }

        public static Vector3 Normalize(Vector3 source)
        {
            source.Normalize();
            return source;
        }

        public static Vector3 Add(Vector3 left, Vector3 right)
        {
            return new Vector3(left.X + right.X, left.Y + right.Y, left.Z + right.Z);
        }

        public static Vector3 Subtract(Vector3 left, Vector3 right)
        {
            return new Vector3(left.X - right.X, left.Y - right.Y, left.Z - right.Z);
        }

        public static Vector3 Multiply(Vector3 source, float f)
        {
            return new Vector3(source.X * f, source.Y * f, source.Z * f);
        }

        public static Vector3 Scale(Vector3 source, float scalingFactor)
        {
            return Multiply(source, scalingFactor);
        }

        public static float Dot(Vector3 left, Vector3 right)
        {
            return left.X * right.X + left.Y * right.Y + left.Z * right.Z;
        }

        public static Vector3 Cross(Vector3 left, Vector3 right)
        {
            return new Vector3(
                left.Y * right.Z - left.Z * right.Y,
                left.Z * right.X - left.X * right.Z,
                left.X * right.Y - left.Y * right.X);
        }

        // Transforms (X, Y, Z, 1) by the matrix.
        public static Vector4 Transform(Vector3 source, Matrix m)
        {
            Vector4 result;
            result.X = source.X * m.M11 + source.Y * m.M21 + source.Z * m.M31 + m.M41;
            result.Y = source.X * m.M12 + source.Y * m.M22 + source.Z * m.M32 + m.M42;
            result.Z = source.X * m.M13 + source.Y * m.M23 + source.Z * m.M33 + m.M43;
            result.W = source.X * m.M14 + source.Y * m.M24 + source.Z * m.M34 + m.M44;
            return result;
        }

        public static Vector3 operator +(Vector3 left, Vector3 right)
        {
            return Add(left, right);
        }

        public static Vector3 operator -(Vector3 left, Vector3 right)
        {
            return Subtract(left, right);
        }

        public static Vector3 operator -(Vector3 vec)
        {
            return new Vector3(-vec.X, -vec.Y, -vec.Z);
        }

        public static Vector3 operator *(Vector3 left, float right)
        {
            return Multiply(left, right);
        }

        // One component per line.
        public override string ToString()
        {
            return "X: " + X + "\nY: " + Y + "\nZ: " + Z + "\n";
        }
    }

    /// <summary>
    /// Only the four fields exist in this stub; the Managed DirectX Vector4 also has constructors
    /// and its own vector operations.
    /// </summary>
    public struct Vector4
    {
        public float X;
        public float Y;
        public float Z;
        public float W;
    }

    /// <summary>
    /// This stub offers only the four fields and FromPointNormal; the Managed DirectX Plane has
    /// further members for building, normalizing and testing planes.
    /// </summary>
    public struct Plane
    {
        public float A;
        public float B;
        public float C;
        public float D;

        // The plane through point with that normal: A x + B y + C z + D = 0.
        public static Plane FromPointNormal(Vector3 point, Vector3 normal)
        {
            Plane plane;
            plane.A = normal.X;
            plane.B = normal.Y;
            plane.C = normal.Z;
            plane.D = -Vector3.Dot(point, normal);
            return plane;
        }
    }

    public struct Matrix
    {
        public float M11, M12, M13, M14;
        public float M21, M22, M23, M24;
        public float M31, M32, M33, M34;
        public float M41, M42, M43, M44;

        public static Matrix Identity
        {
            get
            {
                Matrix m = new Matrix();
                m.M11 = m.M22 = m.M33 = m.M44 = 1f;
                return m;
            }
        }

        public static Matrix Translation(float x, float y, float z)
        {
            Matrix m = Identity;
            m.M41 = x;
            m.M42 = y;
            m.M43 = z;
            return m;
        }

        public static Matrix Translation(Vector3 v)
        {
            return Translation(v.X, v.Y, v.Z);
        }

        public static Matrix Scaling(float x, float y, float z)
        {
            Matrix m = Identity;
            m.M11 = x;
            m.M22 = y;
            m.M33 = z;
            return m;
        }

        // Left-handed rotation about the axis (normalized first): about +Y by pi/2, (1, 0, 0)
        // goes to (0, 0, -1). A zero axis gives cos(angle) times the identity.
        public static Matrix RotationAxis(Vector3 axisRotation, float angle)
        {
            Vector3 a = Vector3.Normalize(axisRotation);
            float c = (float)Math.Cos(angle);
            float s = (float)Math.Sin(angle);
            float t = 1f - c;

            Matrix m = Identity;
            m.M11 = t * a.X * a.X + c;
            m.M12 = t * a.X * a.Y + s * a.Z;
            m.M13 = t * a.X * a.Z - s * a.Y;
            m.M21 = t * a.X * a.Y - s * a.Z;
            m.M22 = t * a.Y * a.Y + c;
            m.M23 = t * a.Y * a.Z + s * a.X;
            m.M31 = t * a.X * a.Z + s * a.Y;
            m.M32 = t * a.Y * a.Z - s * a.X;
            m.M33 = t * a.Z * a.Z + c;
            return m;
        }

        public static Matrix RotationZ(float angle)
        {
            return RotationAxis(new Vector3(0f, 0f, 1f), angle);
        }

        // Roll about Z first, then pitch about X, then yaw about Y.
        public static Matrix RotationYawPitchRoll(float yaw, float pitch, float roll)
        {
            return RotationAxis(new Vector3(0f, 0f, 1f), roll)
                * RotationAxis(new Vector3(1f, 0f, 0f), pitch)
                * RotationAxis(new Vector3(0f, 1f, 0f), yaw);
        }

        // Left-handed view: the camera looks down +Z of view space.
        public static Matrix LookAtLH(Vector3 cameraPosition, Vector3 cameraTarget, Vector3 cameraUpVector)
        {
            Vector3 zAxis = Vector3.Normalize(cameraTarget - cameraPosition);
            Vector3 xAxis = Vector3.Normalize(Vector3.Cross(cameraUpVector, zAxis));
            Vector3 yAxis = Vector3.Cross(zAxis, xAxis);

            Matrix m = Identity;
            m.M11 = xAxis.X;
            m.M21 = xAxis.Y;
            m.M31 = xAxis.Z;
            m.M12 = yAxis.X;
            m.M22 = yAxis.Y;
            m.M32 = yAxis.Z;
            m.M13 = zAxis.X;
            m.M23 = zAxis.Y;
            m.M33 = zAxis.Z;
            m.M41 = -Vector3.Dot(xAxis, cameraPosition);
            m.M42 = -Vector3.Dot(yAxis, cameraPosition);
            m.M43 = -Vector3.Dot(zAxis, cameraPosition);
            return m;
        }

        // Left-handed projection: view z from znearPlane to zfarPlane maps to depth 0 to 1.
        public static Matrix PerspectiveFovLH(float fieldOfViewY, float aspectRatio, float znearPlane, float zfarPlane)
        {
            float yScale = 1f / (float)Math.Tan(fieldOfViewY / 2f);
            float depth = zfarPlane / (zfarPlane - znearPlane);

            Matrix m = new Matrix();
            m.M11 = yScale / aspectRatio;
            m.M22 = yScale;
            m.M33 = depth;
            m.M34 = 1f;
            m.M43 = -znearPlane * depth;
            return m;
        }

        // Sets this matrix to the reflection about the plane, normalized first.
        public void Reflect(Plane plane)
        {
            float length = new Vector3(plane.A, plane.B, plane.C).Length();
            float a = plane.A / length;
            float b = plane.B / length;
            float c = plane.C / length;
            float d = plane.D / length;

            this = Identity;
            M11 = 1f - 2f * a * a;
            M12 = -2f * a * b;
            M13 = -2f * a * c;
            M21 = -2f * b * a;
            M22 = 1f - 2f * b * b;
            M23 = -2f * b * c;
            M31 = -2f * c * a;
            M32 = -2f * c * b;
            M33 = 1f - 2f * c * c;
            M41 = -2f * d * a;
            M42 = -2f * d * b;
            M43 = -2f * d * c;
        }

        // Inverts in place by cofactors; a singular matrix gives infinities or NaN.
        public void Invert()
        {
            float[] m = ToArray();
            float[] inv = new float[16];
            for (int row = 0; row < 4; row++)
            {
                for (int col = 0; col < 4; col++)
                {
                    // inv[row][col] is the cofactor of m[col][row].
                    float sign = ((row + col) % 2 == 0) ? 1f : -1f;
                    inv[row * 4 + col] = sign * Minor(m, col, row);
                }
            }

            float det = 0f;
            for (int col = 0; col < 4; col++)
            {
                det += m[col] * inv[col * 4];
            }

            for (int i = 0; i < 16; i++)
            {
                inv[i] /= det;
            }
            this = FromArray(inv);
        }

        // Determinant of the 3x3 left after removing one row and one column.
        private static float Minor(float[] m, int skipRow, int skipCol)
        {
            float[] r = new float[9];
            int k = 0;
            for (int row = 0; row < 4; row++)
            {
                for (int col = 0; col < 4; col++)
                {
                    if (row != skipRow && col != skipCol)
                    {
                        r[k++] = m[row * 4 + col];
                    }
                }
            }
            return r[0] * (r[4] * r[8] - r[5] * r[7])
                - r[1] * (r[3] * r[8] - r[5] * r[6])
                + r[2] * (r[3] * r[7] - r[4] * r[6]);
        }

        private float[] ToArray()
        {
            return new float[]
            {
                M11, M12, M13, M14,
                M21, M22, M23, M24,
                M31, M32, M33, M34,
                M41, M42, M43, M44
            };
        }

        private static Matrix FromArray(float[] a)
        {
            Matrix m;
            m.M11 = a[0]; m.M12 = a[1]; m.M13 = a[2]; m.M14 = a[3];
            m.M21 = a[4]; m.M22 = a[5]; m.M23 = a[6]; m.M24 = a[7];
            m.M31 = a[8]; m.M32 = a[9]; m.M33 = a[10]; m.M34 = a[11];
            m.M41 = a[12]; m.M42 = a[13]; m.M43 = a[14]; m.M44 = a[15];
            return m;
        }

        public static Matrix operator *(Matrix left, Matrix right)
        {
            float[] a = left.ToArray();
            float[] b = right.ToArray();
            float[] r = new float[16];
            for (int row = 0; row < 4; row++)
            {
                for (int col = 0; col < 4; col++)
                {
                    float sum = 0f;
                    for (int k = 0; k < 4; k++)
                    {
                        sum += a[row * 4 + k] * b[k * 4 + col];
                    }
                    r[row * 4 + col] = sum;
                }
            }
            return FromArray(r);
        }
    }
}

/*
 * Decides whether the dome slit will block the telescope's beam and returns a warning string, or
 * an empty string when there is nothing to report or the mount cannot be read. CreateWarning reads
 * one TelescopeSnapshot from the ASCOM telescope and builds the slit geometry for the current
 * pointing. Only if that position is clear does it step the current RA/Dec forward in time through
 * EquatorialToHorizontal and test each sample the same way. CalculateDomeSlitGeometry casts the
 * line of sight from the optical point, shifted by the dome and GEM offsets, onto the dome sphere.
 * IsGeometryAtRisk then compares the result with the usable slit half-width and the vertical
 * clearance. No state is kept between calls.
 */
using ASCOM.DeviceInterface;
using ASCOM.DriverAccess;
using System;
using System.Globalization;

namespace DomeAscom
{
    internal static class SlitPredictionCalculator
    {
        /// <summary>
        /// The forecast covers 120 minutes in 2-minute steps, so TryPredictRisk evaluates 60 future
        /// positions, the first one 2 minutes ahead.
        /// </summary>
        private const int PredictionMinutes = 120;
        private const int PredictionStepMinutes = 2;
        /// <summary>
        /// Small tolerance so a value sitting right at a limit does not raise a warning;
        /// ExceedsLimit and the vertical check in IsGeometryAtRisk both use it.
        /// </summary>
        private const double WarningComparisonEpsilonDegrees = 0.05;
        /// <summary>
        /// Largest disagreement, in degrees of altitude or azimuth, allowed between the mount's
        /// reported position and the position recomputed from its RA/Dec and site before a forecast
        /// is trusted.
        /// </summary>
        private const double MaximumCurrentCoordinateMismatchDegrees = 5.0;
        /// <summary>
        /// A forecast risk is dropped unless the target climbs more than this many degrees above
        /// its current altitude within the window.
        /// </summary>
        private const double MinimumFutureAltitudeIncreaseDegrees = 1.0;

        /// <summary>
        /// Checks run in a fixed order and each early exit returns an empty string: missing inputs,
        /// feature disabled, non-positive slit width or view angle, unreadable mount, slewing, and
        /// target below the horizon. A risk at the current position takes precedence, so the
        /// forecast is computed only when the current pointing is clear. A domeRadiusCentimeters
        /// that is non-positive or not finite is replaced by 200 cm inside the geometry code.
        /// </summary>
        public static string CreateWarning(
            Telescope telescope,
            double domeSlitCenterAzimuth,
            double domeRadiusCentimeters,
            int currentFirmwarePierSide,
            DriverSettings settings)
        {
            if (telescope == null || settings == null)
            {
                return string.Empty;
            }

            if (!settings.SlitInterferencePredictionEnabled
                || settings.DomeSlitWidthCentimeters <= 0.0
                || settings.SlitEffectiveViewAngleDegrees <= 0.0)
            {
                return string.Empty;
            }

            TelescopeSnapshot snapshot;
            if (!TryReadSnapshot(telescope, out snapshot))
            {
                return string.Empty;
            }

            // Positions read mid-slew are transient, so no warning is produced until the mount
            // settles.
            if (snapshot.Slewing)
            {
                return string.Empty;
            }

            if (snapshot.Altitude < 0.0)
            {
                return string.Empty;
            }

            // A valid firmware pier side takes precedence over what the ASCOM driver reports.
            int currentPierSide = GetCurrentPierSideForGeometry(snapshot, currentFirmwarePierSide, settings);
            // Without site data NaN is passed as the latitude, which makes CalculateGemOffset3d
            // leave the GEM axis offset out of the current geometry.
            DomeSlitGeometry currentGeometry = CalculateDomeSlitGeometry(
                snapshot.Altitude,
                snapshot.Azimuth,
                currentPierSide,
                domeSlitCenterAzimuth,
                domeRadiusCentimeters,
                snapshot.HasSite ? snapshot.SiteLatitudeDegrees : double.NaN,
                settings);
            double currentPhysicalLimit;
            double currentMargin;
            if (IsGeometryAtRisk(currentGeometry, settings, out currentPhysicalLimit, out currentMargin))
            {
                return FormatPhysicalWarning(
                    currentGeometry,
                    currentPhysicalLimit,
                    currentMargin);
            }

            PredictionRisk predictedRisk;
            // TryPredictRisk also returns true when it skips the forecast, so HasRisk alone
            // decides whether a forecast warning is shown.
            if (TryPredictRisk(
                snapshot,
                domeSlitCenterAzimuth,
                domeRadiusCentimeters,
                settings,
                out predictedRisk)
                && predictedRisk.HasRisk)
            {
                return FormatFutureWarning(predictedRisk, snapshot);
            }

            return string.Empty;
        }

        /// <summary>
        /// Fills the snapshot from the mount, connecting it first if needed. A failed connect, an
        /// unreadable altitude or azimuth, or having neither the current nor the destination pier
        /// side makes it return false. Slewing and Tracking read as false when their getters throw.
        /// RA/Dec and site data are optional and flagged by HasEquatorial and HasSite.
        /// </summary>
        private static bool TryReadSnapshot(Telescope telescope, out TelescopeSnapshot snapshot)
        {
            snapshot = new TelescopeSnapshot();

            try
            {
                if (!telescope.Connected)
                {
                    telescope.Connected = true;
                }
            }
            catch
            {
                return false;
            }

            double altitude;
            double azimuth;
            if (!TryReadDouble(() => telescope.Altitude, out altitude)
                || !TryReadDouble(() => telescope.Azimuth, out azimuth))
            {
                return false;
            }

            // Altitude is clamped to ±90 and azimuth wrapped to [0, 360) so the later trigonometry
            // sees consistent ranges; for example, a reported azimuth of -10 becomes 350.
            snapshot.Altitude = Clamp(altitude, -90.0, 90.0);
            snapshot.Azimuth = NormalizeAzimuth(azimuth);
            snapshot.Slewing = TryReadBool(() => telescope.Slewing);
            snapshot.Tracking = TryReadBool(() => telescope.Tracking);
            snapshot.HasSideOfPier = TryReadSideOfPier(
                () => telescope.SideOfPier,
                out snapshot.SideOfPier);

            double rightAscension;
            double declination;
            // RA must lie in [0, 24) hours and Dec in [-90, 90]. Out-of-range values leave
            // HasEquatorial false, and then no destination pier side is requested.
            if (TryReadDouble(() => telescope.RightAscension, out rightAscension)
                && TryReadDouble(() => telescope.Declination, out declination)
                && rightAscension >= 0.0
                && rightAscension < 24.0
                && declination >= -90.0
                && declination <= 90.0)
            {
                snapshot.HasEquatorial = true;
                snapshot.RightAscensionHours = rightAscension;
                snapshot.DeclinationDegrees = declination;
                // The destination pier side is requested for the current RA/Dec, which is the side
                // the mount would choose for the position it already points at.
                snapshot.HasDestinationSideOfPier = TryReadDestinationSideOfPier(
                    telescope,
                    rightAscension,
                    declination,
                    out snapshot.DestinationSideOfPier);
            }

            if (!snapshot.HasSideOfPier && !snapshot.HasDestinationSideOfPier)
            {
                return false;
            }

            double latitude;
            double longitude;
            // Longitude is not range-checked here; TrySelectPredictionLongitude later tests both
            // of its signs against the reported position.
            if (TryReadDouble(() => telescope.SiteLatitude, out latitude)
                && TryReadDouble(() => telescope.SiteLongitude, out longitude)
                && latitude >= -90.0
                && latitude <= 90.0)
            {
                snapshot.HasSite = true;
                snapshot.SiteLatitudeDegrees = latitude;
                snapshot.SiteLongitudeDegrees = longitude;
            }

            return true;
        }

        /// <summary>
        /// Every exit returns true. When tracking is off, RA/Dec or the site is missing, or neither
        /// longitude sign matches, the returned risk has HasRisk false and MaxAltitude equal to the
        /// current altitude. Otherwise the fixed RA/Dec are converted to alt/az at each future
        /// step. One pier side is held for the whole window, and the first risky step fills the
        /// risk fields.
        /// </summary>
        private static bool TryPredictRisk(
            TelescopeSnapshot snapshot,
            double domeSlitCenterAzimuth,
            double domeRadiusCentimeters,
            DriverSettings settings,
            out PredictionRisk risk)
        {
            risk = new PredictionRisk();
            risk.MaxAltitude = snapshot.Altitude;
            int predictionPierSide = GetPierSideForPrediction(snapshot, settings);

            if (!snapshot.Tracking)
            {
                return true;
            }

            if (!snapshot.HasEquatorial || !snapshot.HasSite)
            {
                return true;
            }

            DateTime now = DateTime.UtcNow;
            double predictionLongitudeDegrees;
            if (!TrySelectPredictionLongitude(
                snapshot,
                now,
                out predictionLongitudeDegrees))
            {
                // Some mounts report longitude with the opposite sign. If
                // neither sign agrees with the current coordinates, skip the
                // prediction rather than warning from an inconsistent frame.
                return true;
            }

            // The loop keeps going after the first risky step because MaxAltitude must cover the
            // whole window for the check after the loop.
            for (int minute = PredictionStepMinutes; minute <= PredictionMinutes; minute += PredictionStepMinutes)
            {
                HorizontalCoordinates coordinates = EquatorialToHorizontal(
                    snapshot.RightAscensionHours,
                    snapshot.DeclinationDegrees,
                    snapshot.SiteLatitudeDegrees,
                    predictionLongitudeDegrees,
                    now.AddMinutes(minute));

                risk.MaxAltitude = Math.Max(risk.MaxAltitude, coordinates.Altitude);
                // Samples below the horizon are not tested for slit risk.
                if (coordinates.Altitude < 0.0)
                {
                    continue;
                }

                DomeSlitGeometry geometry = CalculateDomeSlitGeometry(
                    coordinates.Altitude,
                    coordinates.Azimuth,
                    predictionPierSide,
                    domeSlitCenterAzimuth,
                    domeRadiusCentimeters,
                    snapshot.SiteLatitudeDegrees,
                    settings);
                double physicalLimit;
                double margin;
                // HasRisk is tested first so only the earliest risky minute is stored; later
                // samples skip the IsGeometryAtRisk call.
                if (!risk.HasRisk
                    && IsGeometryAtRisk(geometry, settings, out physicalLimit, out margin))
                {
                    risk.HasRisk = true;
                    risk.MinutesUntilRisk = minute;
                    risk.LateralOffsetCentimeters = geometry.LateralOffsetCentimeters;
                    risk.PhysicalLimitCentimeters = physicalLimit;
                    risk.VerticalClearDegrees = geometry.VerticalClearDegrees;
                }
            }

            // A forecast is kept only when the target rises by more than 1 degree during the
            // window. For example, a current altitude of 40.0 and a highest sample of 40.8 drops
            // the risk, while a highest sample of 41.5 keeps it. A target that is setting or near
            // its peak therefore never produces a forecast warning.
            if (risk.MaxAltitude <= snapshot.Altitude + MinimumFutureAltitudeIncreaseDegrees)
            {
                risk.HasRisk = false;
            }

            return true;
        }

        /// <summary>
        /// Recomputes the present alt/az from RA/Dec twice, once with the site longitude and once
        /// with its negation. It keeps the sign whose result lies closer to the mount's reported
        /// alt/az and succeeds only if that mismatch is at most 5 degrees. A tie keeps the reported
        /// sign. The out value holds the chosen longitude even when the method returns false.
        /// </summary>
        private static bool TrySelectPredictionLongitude(
            TelescopeSnapshot snapshot,
            DateTime now,
            out double longitudeDegrees)
        {
            longitudeDegrees = snapshot.SiteLongitudeDegrees;
            HorizontalCoordinates positiveLongitude = EquatorialToHorizontal(
                snapshot.RightAscensionHours,
                snapshot.DeclinationDegrees,
                snapshot.SiteLatitudeDegrees,
                snapshot.SiteLongitudeDegrees,
                now);
            double positiveMismatch = CoordinateMismatchDegrees(snapshot, positiveLongitude);

            HorizontalCoordinates negativeLongitude = EquatorialToHorizontal(
                snapshot.RightAscensionHours,
                snapshot.DeclinationDegrees,
                snapshot.SiteLatitudeDegrees,
                -snapshot.SiteLongitudeDegrees,
                now);
            double negativeMismatch = CoordinateMismatchDegrees(snapshot, negativeLongitude);

            if (negativeMismatch < positiveMismatch)
            {
                longitudeDegrees = -snapshot.SiteLongitudeDegrees;
                return negativeMismatch <= MaximumCurrentCoordinateMismatchDegrees;
            }

            return positiveMismatch <= MaximumCurrentCoordinateMismatchDegrees;
        }

        /// <summary>
        /// The mismatch is the larger of the altitude difference and the wrap-aware azimuth
        /// difference; for example, reported 30°/359° against computed 31°/2° gives max(1, 3) = 3
        /// degrees.
        /// </summary>
        private static double CoordinateMismatchDegrees(
            TelescopeSnapshot snapshot,
            HorizontalCoordinates calculated)
        {
            double azimuthMismatch = AngularDistance(snapshot.Azimuth, calculated.Azimuth);
            return Math.Max(
                Math.Abs(snapshot.Altitude - calculated.Altitude),
                azimuthMismatch);
        }

        /// <summary>
        /// The limit is widened by WarningComparisonEpsilonDegrees, so a difference equal to the
        /// limit, or up to 0.05 past it, does not count as exceeding it.
        /// </summary>
        private static bool ExceedsLimit(
            double differenceDegrees,
            double limitDegrees)
        {
            return differenceDegrees >
                limitDegrees + WarningComparisonEpsilonDegrees;
        }

        /// <summary>
        /// With PreferDestinationSideOfPier the destination side is tried first and the current
        /// side second; otherwise the order is reversed. When neither was read the result is 9, for
        /// which CalculateGemOffset3d applies no GEM offset.
        /// </summary>
        private static int GetPierSideForPrediction(
            TelescopeSnapshot snapshot,
            DriverSettings settings)
        {
            if (settings != null && settings.PreferDestinationSideOfPier)
            {
                if (snapshot.HasDestinationSideOfPier)
                {
                    return snapshot.DestinationSideOfPier;
                }

                if (!snapshot.HasSideOfPier)
                {
                    return 9;
                }

                return snapshot.SideOfPier;
            }

            if (snapshot.HasSideOfPier)
            {
                return snapshot.SideOfPier;
            }

            if (!snapshot.HasDestinationSideOfPier)
            {
                return 9;
            }

            return snapshot.DestinationSideOfPier;
        }

        /// <summary>
        /// Firmware values other than 1, -1 and 9 fall through to the side derived from the ASCOM
        /// readings.
        /// </summary>
        private static int GetCurrentPierSideForGeometry(
            TelescopeSnapshot snapshot,
            int currentFirmwarePierSide,
            DriverSettings settings)
        {
            if (currentFirmwarePierSide == 1
                || currentFirmwarePierSide == -1
                || currentFirmwarePierSide == 9)
            {
                return currentFirmwarePierSide;
            }

            return GetPierSideForPrediction(snapshot, settings);
        }

        private static double CalculateClearanceLimit(
            double effectiveHalfAngle,
            double azToleranceDegrees,
            DriverSettings settings)
        {
            if (settings.DomeSlitWidthCentimeters > 0.0)
            {
                return Math.Max(0.0, azToleranceDegrees);
            }

            return Math.Max(0.0, effectiveHalfAngle);
        }

        private static DomeSlitProjection CalculateDomeSlitProjection(
            double targetAltitude,
            double targetAzimuth,
            int pierSide,
            double domeRadiusCentimeters,
            double siteLatitudeDegrees,
            DriverSettings settings)
        {
            if (pierSide != -1 && pierSide != 9)
            {
                pierSide = 1;
            }

            if (domeRadiusCentimeters <= 0.0
                || double.IsNaN(domeRadiusCentimeters)
                || double.IsInfinity(domeRadiusCentimeters))
            {
                domeRadiusCentimeters = DriverSettings.DefaultDomeRadiusCentimeters;
            }

            double altitudeRad = ToRadians(targetAltitude);
            double azimuthRad = ToRadians(targetAzimuth);
            double cosAlt = Math.Cos(altitudeRad);
            double dx = cosAlt * Math.Sin(azimuthRad);
            double dy = cosAlt * Math.Cos(azimuthRad);
            double dz = Math.Sin(altitudeRad);

            double gemEast;
            double gemNorth;
            double gemUp;
            CalculateGemOffset3d(
                altitudeRad,
                azimuthRad,
                pierSide,
                siteLatitudeDegrees,
                settings,
                out gemEast,
                out gemNorth,
                out gemUp);
            double relativeEast = settings.DomeOffsetEastWestCentimeters + gemEast;
            double relativeNorth = settings.DomeOffsetNorthSouthCentimeters + gemNorth;
            double relativeUp = settings.DomeOffsetHeightCentimeters + gemUp;

            double lineDot = relativeEast * dx + relativeNorth * dy + relativeUp * dz;
            double centerDistanceSquared =
                relativeEast * relativeEast
                + relativeNorth * relativeNorth
                + relativeUp * relativeUp;
            double discriminant =
                lineDot * lineDot
                + domeRadiusCentimeters * domeRadiusCentimeters
                - centerDistanceSquared;

            if (discriminant < 0.0)
            {
                return new DomeSlitProjection
                {
                    Azimuth = NormalizeAzimuth(targetAzimuth),
                    AzToleranceDegrees = CalculateFallbackClearanceLimit(settings)
                };
            }

            double t = -lineDot + Math.Sqrt(discriminant);
            double slitEast = relativeEast + t * dx;
            double slitNorth = relativeNorth + t * dy;

            return new DomeSlitProjection
            {
                Azimuth = NormalizeAzimuth(ToDegrees(Math.Atan2(slitEast, slitNorth))),
                AzToleranceDegrees = CalculateSlitWidthAzTolerance(slitEast, slitNorth, settings)
            };
        }

        /// <summary>
        /// Builds the unit line-of-sight vector (east, north, up) from altitude and azimuth and
        /// starts it at the dome offset plus the GEM offset, which places the optical point
        /// relative to the dome centre. It then intersects that ray with the dome sphere. From the
        /// hit point it derives three values: the sideways distance from the slit centre line, the
        /// usable slit half-width after the aperture is subtracted, and a vertical clearance angle.
        /// Pier sides other than -1 and 9 are normalized to 1.
        /// </summary>
        private static DomeSlitGeometry CalculateDomeSlitGeometry(
            double targetAltitude,
            double targetAzimuth,
            int pierSide,
            double domeSlitCenterAzimuth,
            double domeRadiusCentimeters,
            double siteLatitudeDegrees,
            DriverSettings settings)
        {
            if (pierSide != -1 && pierSide != 9)
            {
                pierSide = 1;
            }

            // A radius that is non-positive or not finite falls back to 200 cm, so the
            // intersection is always computed on a finite sphere.
            if (domeRadiusCentimeters <= 0.0
                || double.IsNaN(domeRadiusCentimeters)
                || double.IsInfinity(domeRadiusCentimeters))
            {
                domeRadiusCentimeters = DriverSettings.DefaultDomeRadiusCentimeters;
            }

            double altitudeRad = ToRadians(targetAltitude);
            double azimuthRad = ToRadians(targetAzimuth);
            double cosAlt = Math.Cos(altitudeRad);
            double dx = cosAlt * Math.Sin(azimuthRad);
            double dy = cosAlt * Math.Cos(azimuthRad);
            double dz = Math.Sin(altitudeRad);

            double gemEast;
            double gemNorth;
            double gemUp;
            CalculateGemOffset3d(
                altitudeRad,
                azimuthRad,
                pierSide,
                siteLatitudeDegrees,
                settings,
                out gemEast,
                out gemNorth,
                out gemUp);
            double relativeEast = settings.DomeOffsetEastWestCentimeters + gemEast;
            double relativeNorth = settings.DomeOffsetNorthSouthCentimeters + gemNorth;
            double relativeUp = settings.DomeOffsetHeightCentimeters + gemUp;

            // Solving |O + t·d|² = R² for the unit direction d gives t = -(O·d) ± sqrt((O·d)² + R²
            // - |O|²). These lines compute O·d, |O|² and the term under the root. While the origin
            // lies inside the dome the discriminant is never negative.
            double lineDot = relativeEast * dx + relativeNorth * dy + relativeUp * dz;
            double centerDistanceSquared =
                relativeEast * relativeEast
                + relativeNorth * relativeNorth
                + relativeUp * relativeUp;
            double discriminant =
                lineDot * lineDot
                + domeRadiusCentimeters * domeRadiusCentimeters
                - centerDistanceSquared;

            double slitEast;
            double slitNorth;
            double slitUp;
            double t;
            // A negative discriminant means the offset origin lies outside the sphere and the ray
            // misses it. In that case the hit point is taken from the dome centre along the same
            // direction, at distance R.
            if (discriminant < 0.0)
            {
                double radialDistance = Math.Abs(domeRadiusCentimeters * cosAlt);
                slitEast = radialDistance * Math.Sin(azimuthRad);
                slitNorth = radialDistance * Math.Cos(azimuthRad);
                slitUp = domeRadiusCentimeters * dz;
                t = domeRadiusCentimeters;
            }
            else
            {
                // The + root is the forward intersection; with the origin inside the dome the
                // other root is negative. Example: an origin at the centre and R = 200 give
                // lineDot 0, discriminant 40000 and t = 200.
                t = -lineDot + Math.Sqrt(discriminant);
                slitEast = relativeEast + t * dx;
                slitNorth = relativeNorth + t * dy;
                slitUp = relativeUp + t * dz;
            }

            double slitAzimuth = NormalizeAzimuth(ToDegrees(Math.Atan2(slitEast, slitNorth)));
            double horizontalDistance = Math.Sqrt(slitEast * slitEast + slitNorth * slitNorth);
            double slitOffset = NormalizeSignedAngle(slitAzimuth - domeSlitCenterAzimuth);
            // The lateral offset is the horizontal distance from the dome axis to the hit point
            // times the sine of its azimuth difference from the slit centre; for example, 200 cm
            // and 5 degrees give about 17.4 cm.
            double lateralOffset = Math.Abs(horizontalDistance * Math.Sin(ToRadians(slitOffset)));
            // The aperture in millimetres divided by 20 gives its radius in centimetres; a 200 mm
            // aperture gives 10 cm.
            double apertureRadius = Math.Max(0.0, settings.TelescopeApertureMillimeters / 20.0);
            double slitCenterRad = ToRadians(domeSlitCenterAzimuth);
            double radialDirectionEast = Math.Cos(slitCenterRad);
            double radialDirectionNorth = -Math.Sin(slitCenterRad);
            // Dot product of the horizontal line-of-sight components with the horizontal unit
            // vector at right angles to the slit-centre azimuth. It is clamped against rounding so
            // the square root below stays real.
            double runAlongSlit = Clamp(
                dx * radialDirectionEast + dy * radialDirectionNorth,
                -1.0,
                1.0);
            // The aperture radius is scaled by sqrt(1 - runAlongSlit²). Pointing at the zenith or
            // along the slit-centre azimuth gives runAlongSlit 0 and the full radius. A horizontal
            // ray at 90 degrees to that azimuth gives 0 cm.
            double aperturePortion = apertureRadius
                * Math.Sqrt(Math.Max(0.0, 1.0 - runAlongSlit * runAlongSlit));
            // The usable half-width goes negative when the aperture portion exceeds half the slit
            // width, and then ExceedsLimit holds even for a zero lateral offset. Example: a 60 cm
            // slit and a 10 cm aperture portion leave 20 cm.
            double clearHalfWidth = Math.Max(0.0, settings.DomeSlitWidthCentimeters * 0.5)
                - aperturePortion;
            // slitRayRadial is the hit point's horizontal component along the slit-centre azimuth.
            // sectionAngle is the hit point's elevation seen from the dome centre in the slit's
            // vertical plane.
            double slitRayRadial = slitEast * Math.Sin(slitCenterRad)
                + slitNorth * Math.Cos(slitCenterRad);
            double sectionAngle = ToDegrees(Math.Atan2(slitUp, slitRayRadial));
            double apertureVerticalAngle = 0.0;
            // apertureVerticalAngle is the angle the aperture radius subtends at the hit distance
            // t. It is skipped for a zero aperture or a near-zero t, where Atan2 would approach 90
            // degrees.
            if (apertureRadius > 0.0 && t > 0.001)
            {
                apertureVerticalAngle = ToDegrees(Math.Atan2(apertureRadius, t));
            }

            // Vertical clearance is the smaller of two margins, both reduced by the aperture
            // angle: how far sectionAngle lies above 0, and how far it lies below
            // SlitEffectiveViewAngleDegrees. Example: section 30, aperture angle 2 and view angle
            // 100 give min(28, 68) = 28 degrees. A negative result marks a risk.
            double verticalShadowClear = sectionAngle - apertureVerticalAngle;
            double verticalSafety = settings.SlitEffectiveViewAngleDegrees - sectionAngle
                - apertureVerticalAngle;
            double verticalClear = Math.Min(verticalShadowClear, verticalSafety);

            DomeSlitGeometry geometry = new DomeSlitGeometry();
            geometry.ProjectedAzimuth = slitAzimuth;
            geometry.HorizontalDistanceCentimeters = horizontalDistance;
            geometry.LateralOffsetCentimeters = lateralOffset;
            geometry.ClearHalfWidthCentimeters = clearHalfWidth;
            // Holds the direction-scaled aperture portion, not the full radius.
            geometry.ApertureRadiusCentimeters = aperturePortion;
            geometry.SlitHalfWidthCentimeters = Math.Max(0.0, settings.DomeSlitWidthCentimeters * 0.5);
            geometry.SectionAngleDegrees = sectionAngle;
            geometry.VerticalClearDegrees = verticalClear;
            return geometry;
        }

        /// <summary>
        /// Returns the shift of the optical point caused by the GEM axis offset. It takes the cross
        /// product of the polar axis (0, cos lat, sin lat), in east-north-up, with the line of
        /// sight, normalizes it, and scales it by DomeOffsetGemAxisCentimeters times the pier side
        /// sign. The outputs stay zero for pier side 9, missing settings, a zero offset, or a
        /// latitude that is NaN, infinite or outside ±90.
        /// </summary>
        private static void CalculateGemOffset3d(
            double radAlt,
            double radAz,
            int pierSide,
            double siteLatitudeDegrees,
            DriverSettings settings,
            out double gemEast,
            out double gemNorth,
            out double gemUp)
        {
            gemEast = 0.0;
            gemNorth = 0.0;
            gemUp = 0.0;

            if (pierSide == 9
                || settings == null
                || settings.DomeOffsetGemAxisCentimeters == 0.0
                || double.IsNaN(siteLatitudeDegrees)
                || double.IsInfinity(siteLatitudeDegrees)
                || siteLatitudeDegrees < -90.0
                || siteLatitudeDegrees > 90.0)
            {
                return;
            }

            if (pierSide != -1)
            {
                pierSide = 1;
            }

            double cosAlt = Math.Cos(radAlt);
            double dx = cosAlt * Math.Sin(radAz);
            double dy = cosAlt * Math.Cos(radAz);
            double dz = Math.Sin(radAlt);

            double latRad = ToRadians(siteLatitudeDegrees);
            double cosLatitude = Math.Cos(latRad);
            double sinLatitude = Math.Sin(latRad);

            double rotatedEast = cosLatitude * dz - sinLatitude * dy;
            double rotatedNorth = sinLatitude * dx;
            double rotatedUp = -cosLatitude * dx;

            double length = Math.Sqrt(
                rotatedEast * rotatedEast
                + rotatedNorth * rotatedNorth
                + rotatedUp * rotatedUp);
            // When the line of sight is parallel to the polar axis the cross product vanishes and
            // no offset direction exists, so the offset stays zero.
            if (length <= 0.001)
            {
                return;
            }

            // The pier side sign puts the offset on opposite sides of the polar axis; for example,
            // a 30 cm offset on side -1 gives a vector of length 30 pointing the other way from
            // side 1.
            double scale = settings.DomeOffsetGemAxisCentimeters * pierSide;
            gemEast = scale * rotatedEast / length;
            gemNorth = scale * rotatedNorth / length;
            gemUp = scale * rotatedUp / length;
        }

        /// <summary>
        /// At risk when the lateral offset exceeds the usable half-width by more than the epsilon,
        /// or when the vertical clearance falls below minus the epsilon. For example, with 20 cm
        /// usable, a lateral offset of 20.04 cm is clear and 20.1 cm is at risk.
        /// </summary>
        private static bool IsGeometryAtRisk(
            DomeSlitGeometry geometry,
            DriverSettings settings,
            out double physicalLimitCentimeters,
            out double warningMarginCentimeters)
        {
            // The AZ limit is the usable slit half-width after the aperture
            // crosses the slit opening; the vertical clearance is checked too.
            physicalLimitCentimeters = geometry.ClearHalfWidthCentimeters;
            warningMarginCentimeters = 0.0;

            return ExceedsLimit(
                geometry.LateralOffsetCentimeters,
                physicalLimitCentimeters)
                || geometry.VerticalClearDegrees < -WarningComparisonEpsilonDegrees;
        }

        private static double CalculateWarningMarginCentimeters(
            double horizontalDistanceCentimeters,
            double warningMarginAngleDegrees)
        {
            if (warningMarginAngleDegrees <= 0.0
                || horizontalDistanceCentimeters <= 0.0)
            {
                return 0.0;
            }

            return horizontalDistanceCentimeters
                * Math.Tan(ToRadians(warningMarginAngleDegrees));
        }

        private static double CalculateSlitWidthAzTolerance(
            double slitEastCentimeters,
            double slitNorthCentimeters,
            DriverSettings settings)
        {
            if (settings.DomeSlitWidthCentimeters <= 0.0)
            {
                return settings.SlitEffectiveViewAngleDegrees * 0.5;
            }

            double horizontalDistance = Math.Sqrt(
                slitEastCentimeters * slitEastCentimeters
                + slitNorthCentimeters * slitNorthCentimeters);
            if (horizontalDistance <= 0.001)
            {
                return 180.0;
            }

            double apertureRadius = settings.TelescopeApertureMillimeters / 10.0;
            double usableHalfWidth = settings.DomeSlitWidthCentimeters - apertureRadius;
            if (usableHalfWidth <= 0.0)
            {
                return 0.0;
            }

            return ToDegrees(Math.Atan2(usableHalfWidth * 0.5, horizontalDistance));
        }

        private static double CalculateFallbackClearanceLimit(DriverSettings settings)
        {
            if (settings.DomeSlitWidthCentimeters > 0.0)
            {
                return 0.0;
            }

            return Math.Max(0.0, settings.SlitEffectiveViewAngleDegrees * 0.5);
        }

        private static string FormatImmediateWarning(
            double currentDifference,
            double effectiveHalfAngle,
            TelescopeSnapshot snapshot)
        {
            return "現在の目標でスリット端が望遠鏡口径にかかる可能性があります。"
                + "ドームスリット中心との差 "
                + currentDifference.ToString("0.0", CultureInfo.InvariantCulture)
                + " deg / 許容半角 "
                + effectiveHalfAngle.ToString("0.0", CultureInfo.InvariantCulture)
                + " deg";
        }

        /// <summary>
        /// Builds a two-line message with the lateral offset, the allowed half-width floored at 0
        /// and the vertical clearance. Each value is shown to one decimal in the invariant culture,
        /// so the decimal separator does not follow the user's locale.
        /// </summary>
        private static string FormatPhysicalWarning(
            DomeSlitGeometry geometry,
            double physicalLimitCentimeters,
            double warningMarginCentimeters)
        {
            string text = "現在の目標でスリット端が望遠鏡口径にかかる可能性があります。\r\n"
                + "3D横ずれ "
                + geometry.LateralOffsetCentimeters.ToString(
                    "0.0", CultureInfo.InvariantCulture)
                + " cm / 許容 "
                + Math.Max(0.0, physicalLimitCentimeters).ToString("0.0", CultureInfo.InvariantCulture)
                + " cm / 垂直余裕 "
                + geometry.VerticalClearDegrees.ToString("0.0", CultureInfo.InvariantCulture)
                + " deg";

            if (warningMarginCentimeters > 0.0)
            {
                text += " / 余裕 "
                    + warningMarginCentimeters.ToString("0.0", CultureInfo.InvariantCulture)
                    + " cm";
            }

            return text;
        }

        /// <summary>
        /// Uses the same layout as the current-position warning, prefixed with a coarse time window
        /// from ToMinuteRange rather than the exact step minute.
        /// </summary>
        private static string FormatFutureWarning(
            PredictionRisk risk,
            TelescopeSnapshot snapshot)
        {
            int startMinute;
            int endMinute;
            ToMinuteRange(risk.MinutesUntilRisk, out startMinute, out endMinute);

            string text = "約"
                + startMinute.ToString(CultureInfo.InvariantCulture)
                + "〜"
                + endMinute.ToString(CultureInfo.InvariantCulture)
                + "分後にスリット端が望遠鏡口径にかかる可能性があります。\r\n"
                + "3D横ずれ "
                + risk.LateralOffsetCentimeters.ToString("0.0", CultureInfo.InvariantCulture)
                + " cm / 許容 "
                + Math.Max(0.0, risk.PhysicalLimitCentimeters).ToString("0.0", CultureInfo.InvariantCulture)
                + " cm / 垂直余裕 "
                + risk.VerticalClearDegrees.ToString("0.0", CultureInfo.InvariantCulture)
                + " deg";

            if (!snapshot.Tracking)
            {
                text += "TrackingがOFFです。";
            }

            return text;
        }

        /// <summary>
        /// Buckets the step minute: values up to 10 map to 0-10, and later values fall into
        /// 20-minute bands through integer division of minutes - 1. Examples: 12 gives 0-20, 20
        /// gives 0-20, 22 gives 20-40, and 120 gives 100-120.
        /// </summary>
        private static void ToMinuteRange(int minutes, out int startMinute, out int endMinute)
        {
            if (minutes <= 10)
            {
                startMinute = 0;
                endMinute = 10;
                return;
            }

            startMinute = ((minutes - 1) / 20) * 20;
            endMinute = startMinute + 20;
        }

        /// <summary>
        /// Converts RA/Dec to altitude and azimuth at the given instant. Local sidereal time is
        /// GMST plus east-positive longitude, and the hour angle is wrapped to (-180, 180].
        /// Altitude comes from the spherical cosine rule, clamped before Asin against rounding.
        /// Azimuth is measured from north through east by Atan2.
        /// </summary>
        private static HorizontalCoordinates EquatorialToHorizontal(
            double rightAscensionHours,
            double declinationDegrees,
            double latitudeDegrees,
            double longitudeDegrees,
            DateTime utcTime)
        {
            double gmst = GreenwichMeanSiderealDegrees(utcTime);
            double lst = NormalizeAzimuth(gmst + longitudeDegrees);
            // RA hours times 15 gives degrees; for example, LST 100 and RA 5 h (75 degrees) give
            // an hour angle of 25.
            double hourAngle = NormalizeSignedAngle(lst - rightAscensionHours * 15.0);

            double hourAngleRad = ToRadians(hourAngle);
            double declinationRad = ToRadians(declinationDegrees);
            double latitudeRad = ToRadians(latitudeDegrees);

            double altitude = Math.Asin(Clamp(
                Math.Sin(declinationRad) * Math.Sin(latitudeRad)
                + Math.Cos(declinationRad) * Math.Cos(latitudeRad) * Math.Cos(hourAngleRad),
                -1.0,
                1.0));

            double azimuthY = -Math.Sin(hourAngleRad);
            double azimuthX = Math.Tan(declinationRad) * Math.Cos(latitudeRad)
                - Math.Sin(latitudeRad) * Math.Cos(hourAngleRad);
            double azimuth = NormalizeAzimuth(ToDegrees(Math.Atan2(azimuthY, azimuthX)));

            return new HorizontalCoordinates
            {
                Altitude = ToDegrees(altitude),
                Azimuth = azimuth
            };
        }

        /// <summary>
        /// Computes a Julian-day count from the year, the month and the fractional day. January and
        /// February count as months 13 and 14 of the previous year, and b is the Gregorian calendar
        /// correction. It then evaluates the mean sidereal time polynomial and wraps the result to
        /// [0, 360). Callers pass values based on DateTime.UtcNow, whose Kind is Utc, so
        /// ToUniversalTime leaves them unchanged.
        /// </summary>
        private static double GreenwichMeanSiderealDegrees(DateTime utcTime)
        {
            DateTime utc = utcTime.ToUniversalTime();
            double day = utc.Day
                + (utc.Hour
                    + (utc.Minute
                        + (utc.Second + utc.Millisecond / 1000.0) / 60.0) / 60.0) / 24.0;
            int year = utc.Year;
            int month = utc.Month;
            if (month <= 2)
            {
                year -= 1;
                month += 12;
            }

            int a = year / 100;
            int b = 2 - a + a / 4;
            double julianDayFrom2451545 = Math.Floor(365.25 * (year + 4716))
                + Math.Floor(30.6001 * (month + 1))
                + day
                + b
                - 1524.5
                - 2451545.0;
            double centuries = julianDayFrom2451545 / 36525.0;

            return NormalizeAzimuth(
                280.46061837
                + 360.98564736629 * julianDayFrom2451545
                + 0.000387933 * centuries * centuries
                - centuries * centuries * centuries / 38710000.0);
        }

        /// <summary>
        /// Maps pierEast to 1 and pierWest to -1. pierUnknown, any other value, or a throwing
        /// getter leaves 9 and returns false.
        /// </summary>
        private static bool TryReadSideOfPier(
            Func<PierSide> read,
            out int sideOfPier)
        {
            sideOfPier = 9;

            try
            {
                PierSide sideOfPierValue = read();
                if (sideOfPierValue == PierSide.pierEast)
                {
                    sideOfPier = 1;
                    return true;
                }

                if (sideOfPierValue == PierSide.pierWest)
                {
                    sideOfPier = -1;
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        private static bool TryReadDestinationSideOfPier(
            Telescope telescope,
            double rightAscension,
            double declination,
            out int sideOfPier)
        {
            return TryReadSideOfPier(
                () => telescope.DestinationSideOfPier(
                    rightAscension,
                    declination),
                out sideOfPier);
        }

        /// <summary>
        /// NaN and infinity count as failures even though the read itself succeeded; in that case
        /// the read value is still stored in value.
        /// </summary>
        private static bool TryReadDouble(Func<double> read, out double value)
        {
            try
            {
                value = read();
                return !double.IsNaN(value) && !double.IsInfinity(value);
            }
            catch
            {
                value = 0.0;
                return false;
            }
        }

        /// <summary>
        /// A throwing getter reads as false, so an unreadable Slewing does not suppress warnings
        /// and an unreadable Tracking skips the forecast.
        /// </summary>
        private static bool TryReadBool(Func<bool> read)
        {
            try
            {
                return read();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Shortest separation on the circle, from 0 to 180; for example, 350 and 10 give 20.
        /// </summary>
        private static double AngularDistance(double first, double second)
        {
            double delta = Math.Abs(NormalizeAzimuth(first) - NormalizeAzimuth(second));
            return Math.Min(delta, 360.0 - delta);
        }

        /// <summary>
        /// C# % keeps the sign of the dividend, so negative results need 360 added; for example,
        /// -30 gives 330 and 725 gives 5.
        /// </summary>
        private static double NormalizeAzimuth(double value)
        {
            double result = value % 360.0;
            if (result < 0.0)
            {
                result += 360.0;
            }

            return result;
        }

        /// <summary>
        /// The result lies in (-180, 180]; for example, 190 gives -170, while exactly 180 stays
        /// 180.
        /// </summary>
        private static double NormalizeSignedAngle(double value)
        {
            double result = NormalizeAzimuth(value);
            if (result > 180.0)
            {
                result -= 360.0;
            }

            return result;
        }

        private static double Clamp(double value, double minimum, double maximum)
        {
            if (value < minimum)
            {
                return minimum;
            }

            if (value > maximum)
            {
                return maximum;
            }

            return value;
        }

        private static double ToRadians(double degrees)
        {
            return degrees * Math.PI / 180.0;
        }

        private static double ToDegrees(double radians)
        {
            return radians * 180.0 / Math.PI;
        }

        /// <summary>
        /// Per-position result of CalculateDomeSlitGeometry; lengths are in centimetres and angles
        /// in degrees.
        /// </summary>
        private struct DomeSlitGeometry
        {
            public double ProjectedAzimuth;
            public double HorizontalDistanceCentimeters;
            public double LateralOffsetCentimeters;
            public double ClearHalfWidthCentimeters;
            public double ApertureRadiusCentimeters;
            public double SlitHalfWidthCentimeters;
            public double SectionAngleDegrees;
            public double VerticalClearDegrees;
        }

        private struct DomeSlitProjection
        {
            public double Azimuth;
            public double AzToleranceDegrees;
        }

        private struct HorizontalCoordinates
        {
            public double Altitude;
            public double Azimuth;
        }

        /// <summary>
        /// MaxAltitude starts at the current altitude and collects the highest sampled altitude;
        /// the other fields describe only the first risky step.
        /// </summary>
        private struct PredictionRisk
        {
            public bool HasRisk;
            public int MinutesUntilRisk;
            public double LateralOffsetCentimeters;
            public double PhysicalLimitCentimeters;
            public double VerticalClearDegrees;
            public double MaxAltitude;
        }

        /// <summary>
        /// Pier sides use 1 for pierEast, -1 for pierWest and 9 when not read; each Has flag says
        /// whether the fields after it hold real readings.
        /// </summary>
        private struct TelescopeSnapshot
        {
            public double Altitude;
            public double Azimuth;
            public bool Slewing;
            public bool Tracking;
            public bool HasSideOfPier;
            public int SideOfPier;
            public bool HasDestinationSideOfPier;
            public int DestinationSideOfPier;
            public bool HasEquatorial;
            public double RightAscensionHours;
            public double DeclinationDegrees;
            public bool HasSite;
            public double SiteLatitudeDegrees;
            public double SiteLongitudeDegrees;
        }
    }
}

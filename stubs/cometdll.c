/* Stand-in for the native cometdll.dll that kphot calls through DLLAufruf._montenbruck.
 * Written from its caller, berechne_kometenort.rechne: it reads the request
 * "room C Ty Tm Td q e i node peri ys ms ds hs Ms ss", computes the comet's place with libnova
 * and writes "C ys ms ds hs Ms ss r RAh RAm RAs Decd Decm Decs delta" into the same buffer. */
#include <stdio.h>
#include <libnova/libnova.h>

int _montenbruck(char **text)
{
	int room, Ty, Tm;
	double Td, q, e, i, node, peri;
	struct ln_date obs = {0}, peri_date = {0};
	struct ln_equ_posn equ;
	struct lnh_equ_posn hequ;
	double T, JD, r, delta;

	if (15 != sscanf(*text, "%d C %d %d %lf %lf %lf %lf %lf %lf %d %d %d %d %d %lf", &room, &Ty, &Tm, &Td,
			&q, &e, &i, &node, &peri, &obs.years, &obs.months, &obs.days, &obs.hours, &obs.minutes,
			&obs.seconds))
		return 1;
	peri_date.years = Ty;
	peri_date.months = Tm;
	peri_date.days = 1;
	T = ln_get_julian_day(&peri_date) + Td - 1.0;
	JD = ln_get_julian_day(&obs);

	if (e < 1.0) {
		struct ln_ell_orbit orbit = { q / (1.0 - e), e, i, peri, node, 0, T };
		orbit.n = ln_get_ell_mean_motion(orbit.a);
		ln_get_ell_body_equ_coords(JD, &orbit, &equ);
		r = ln_get_ell_body_solar_dist(JD, &orbit);
		delta = ln_get_ell_body_earth_dist(JD, &orbit);
	} else {
		struct ln_par_orbit orbit = { q, i, peri, node, T };
		ln_get_par_body_equ_coords(JD, &orbit, &equ);
		r = ln_get_par_body_solar_dist(JD, &orbit);
		delta = ln_get_par_body_earth_dist(JD, &orbit);
	}
	ln_equ_to_hequ(&equ, &hequ);
	snprintf(*text, room, "C %d %d %d %d %d %d %.6f %d %d %.2f %s%d %d %.1f %.6f", obs.years, obs.months,
		obs.days, obs.hours, obs.minutes, (int)obs.seconds, r, hequ.ra.hours, hequ.ra.minutes,
		hequ.ra.seconds, hequ.dec.neg ? "-" : "", hequ.dec.degrees, hequ.dec.minutes, hequ.dec.seconds, delta);
	return 0;
}

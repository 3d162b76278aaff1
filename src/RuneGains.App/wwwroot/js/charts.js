// Chart.js wrapper called by the chart components through JS interop. Each canvas holds at most
// one chart: a repaint destroys the old one first. Colours come from the theme's CSS variables.
window.runeGainsCharts = (() => {
    const charts = new Map();
    const palette = ['#d4a437', '#4e9f6e', '#4a7fc1', '#c0504d', '#8a62b8', '#2aa3a3', '#d97a2b', '#7f8c8d'];

    function themeColour(canvas, name, fallback) {
        const value = getComputedStyle(canvas).getPropertyValue(name).trim();
        return value || fallback;
    }

    function draw(canvasId, config) {
        destroy(canvasId);
        const canvas = document.getElementById(canvasId);
        if (!canvas || typeof Chart === 'undefined') {
            return;
        }

        const text = themeColour(canvas, '--rg-text', '#333');
        const grid = themeColour(canvas, '--rg-border', 'rgba(0,0,0,0.1)');
        config.options = {
            responsive: true,
            maintainAspectRatio: false,
            plugins: { legend: { display: config.data.datasets.length > 1, labels: { color: text } } },
            scales: {
                x: { ticks: { color: text }, grid: { color: grid } },
                y: { ticks: { color: text }, grid: { color: grid }, ...config.yScale }
            }
        };
        delete config.yScale;
        charts.set(canvasId, new Chart(canvas, config));
    }

    function renderXpGainChart(canvasId, variant, unit, labels, values) {
        const canvas = document.getElementById(canvasId);
        const accent = canvas ? themeColour(canvas, '--rg-accent', palette[0]) : palette[0];
        const isRank = unit === 'rank';
        draw(canvasId, {
            type: variant === 'bar' ? 'bar' : 'line',
            data: {
                labels,
                datasets: [{ label: isRank ? 'Rank' : unit, data: values, backgroundColor: accent, borderColor: accent, tension: 0.25, fill: false }]
            },
            // A lower rank is better, so the rank axis runs upside down.
            yScale: isRank ? { reverse: true } : { beginAtZero: true }
        });
    }

    function renderMultiSkillTrendChart(canvasId, labels, series) {
        draw(canvasId, {
            type: 'line',
            data: {
                labels,
                datasets: series.map((item, index) => ({
                    label: item.name,
                    data: item.values,
                    borderColor: palette[index % palette.length],
                    backgroundColor: palette[index % palette.length],
                    tension: 0.25,
                    pointRadius: 2
                }))
            },
            yScale: { beginAtZero: true }
        });
    }

    function destroy(canvasId) {
        const chart = charts.get(canvasId);
        if (chart) {
            chart.destroy();
            charts.delete(canvasId);
        }
    }

    return { renderXpGainChart, renderMultiSkillTrendChart, destroy };
})();
